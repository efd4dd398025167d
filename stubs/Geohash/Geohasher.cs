// Stand-in for the Geohash package: encodes positions and decodes a hash to its bounding box.
namespace Geohash;

public class BoundingBox
{
    public double MinLat { get; set; }
    public double MaxLat { get; set; }
    public double MinLng { get; set; }
    public double MaxLng { get; set; }
}

public class Geohasher
{
    const string Base32 = "0123456789bcdefghjkmnpqrstuvwxyz";

    public string Encode(double latitude, double longitude, int precision = 6)
    {
        double[] lat = { -90, 90 }, lng = { -180, 180 };
        var hash = new System.Text.StringBuilder();
        bool even = true;
        int bit = 0, ch = 0;
        while (hash.Length < precision)
        {
            var range = even ? lng : lat;
            var value = even ? longitude : latitude;
            var mid = (range[0] + range[1]) / 2;
            ch <<= 1;
            if (value >= mid) { ch |= 1; range[0] = mid; } else range[1] = mid;
            even = !even;
            if (++bit == 5) { hash.Append(Base32[ch]); bit = 0; ch = 0; }
        }
        return hash.ToString();
    }

    public BoundingBox GetBoundingBox(string geohash)
    {
        double[] lat = { -90, 90 }, lng = { -180, 180 };
        bool even = true;
        foreach (var c in geohash.ToLowerInvariant())
        {
            int cd = Base32.IndexOf(c);
            if (cd < 0) throw new ArgumentException("Invalid geohash", nameof(geohash));
            for (int mask = 16; mask > 0; mask >>= 1)
            {
                var range = even ? lng : lat;
                var mid = (range[0] + range[1]) / 2;
                if ((cd & mask) != 0) range[0] = mid; else range[1] = mid;
                even = !even;
            }
        }
        return new BoundingBox { MinLat = lat[0], MaxLat = lat[1], MinLng = lng[0], MaxLng = lng[1] };
    }
}
