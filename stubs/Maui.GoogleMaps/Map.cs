// Stand-in for Maui.GoogleMaps (a map renderer and Google's geocoder): a map view that keeps its
// pins, camera and style, moves the camera on AnimateCamera, and lets the device stand-in raise
// the touches a person makes on a map.
using System.Collections.ObjectModel;
using DeviceStandIn;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Hosting;

namespace Maui.GoogleMaps
{
    public readonly struct Position
    {
        public Position(double latitude, double longitude) { Latitude = latitude; Longitude = longitude; }
        public double Latitude { get; }
        public double Longitude { get; }
        public override string ToString() => FormattableString.Invariant($"{Latitude:0.#####}, {Longitude:0.#####}");
    }

    public enum PinType { Generic, Place, SavedPin, SearchResult }

    public class Pin
    {
        public PinType Type { get; set; }
        public string Label { get; set; }
        public string Address { get; set; }
        public Position Position { get; set; }
        public Point Anchor { get; set; } = new Point(0.5, 1);
        public BitmapDescriptor Icon { get; set; }
        public object Tag { get; set; }
    }

    public class CameraPosition
    {
        public CameraPosition(Position target, double zoom) { Target = target; Zoom = zoom; }
        public Position Target { get; }
        public double Zoom { get; }
    }

    public class CameraUpdate
    {
        internal CameraUpdate(CameraPosition position) { CameraPosition = position; }
        public CameraPosition CameraPosition { get; }
    }

    public static class CameraUpdateFactory
    {
        public static CameraUpdate NewCameraPosition(CameraPosition cameraPosition) => new CameraUpdate(cameraPosition);
    }

    public class BitmapDescriptor
    {
        public string Id { get; init; }
        public string BundleName { get; init; }
        public Color Color { get; init; }
        public View View { get; init; }
    }

    public static class BitmapDescriptorFactory
    {
        public static BitmapDescriptor DefaultMarker(Color color) => new BitmapDescriptor { Color = color };
        public static BitmapDescriptor FromBundle(string bundleName) => new BitmapDescriptor { BundleName = bundleName, Id = bundleName };
        public static BitmapDescriptor FromView(Func<View> viewFactory, string id = null) => new BitmapDescriptor { View = viewFactory(), Id = id };
    }

    public class MapStyle
    {
        MapStyle(string json) { JsonStyle = json; }
        public string JsonStyle { get; }
        public static MapStyle FromJson(string json) => new MapStyle(json);
    }

    public class UiSettings
    {
        public bool MyLocationButtonEnabled { get; set; }
    }

    public class MapLongClickedEventArgs : EventArgs
    {
        public MapLongClickedEventArgs(Position point) { Point = point; }
        public Position Point { get; }
    }

    public class CameraIdledEventArgs : EventArgs
    {
        public CameraIdledEventArgs(CameraPosition position) { Position = position; }
        public CameraPosition Position { get; }
    }

    public class CameraMoveStartedEventArgs : EventArgs
    {
        public CameraMoveStartedEventArgs(bool isGesture) { IsGesture = isGesture; }
        public bool IsGesture { get; }
    }

    public class MyLocationButtonClickedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class PinClickedEventArgs : EventArgs
    {
        public PinClickedEventArgs(Pin pin) { Pin = pin; }
        public Pin Pin { get; }
        public bool Handled { get; set; }
    }

    public class Map : View, IMapSurface
    {
        CameraUpdate initialCameraUpdate;

        public ObservableCollection<Pin> Pins { get; } = new();
        public UiSettings UiSettings { get; } = new();
        public bool MyLocationEnabled { get; set; }
        public MapStyle MapStyle { get; set; }
        public CameraPosition CameraPosition { get; private set; } = new CameraPosition(new Position(0, 0), 2);

        public CameraUpdate InitialCameraUpdate
        {
            get => initialCameraUpdate;
            set { initialCameraUpdate = value; if (value != null) CameraPosition = value.CameraPosition; }
        }

        public event EventHandler<MapLongClickedEventArgs> MapLongClicked;
        public event EventHandler<CameraIdledEventArgs> CameraIdled;
        public event EventHandler<CameraMoveStartedEventArgs> CameraMoveStarted;
        public event EventHandler<MyLocationButtonClickedEventArgs> MyLocationButtonClicked;
        public event EventHandler<PinClickedEventArgs> PinClicked;

        public Task AnimateCamera(CameraUpdate cameraUpdate)
        {
            // The real map animates the camera over time and reports the end of the move later
            // from the platform. Here the camera jumps at once, both events fire before this
            // returns, and the returned task is already complete.
            MoveTo(cameraUpdate.CameraPosition, false);
            return Task.CompletedTask;
        }

        void MoveTo(CameraPosition position, bool gesture)
        {
            CameraMoveStarted?.Invoke(this, new CameraMoveStartedEventArgs(gesture));
            CameraPosition = position;
            CameraIdled?.Invoke(this, new CameraIdledEventArgs(position));
        }

        IEnumerable<string> IMapSurface.PinLabels => Pins.ToList().Select(p => $"{p.Label} ({p.Position}){(string.IsNullOrEmpty(p.Address) ? "" : " " + p.Address)}");

        void IMapSurface.LongPress(double latitude, double longitude) => MapLongClicked?.Invoke(this, new MapLongClickedEventArgs(new Position(latitude, longitude)));

        bool IMapSurface.TapPin(string label)
        {
            var pin = Pins.FirstOrDefault(p => p.Label == label) ?? Pins.FirstOrDefault(p => p.Label != null && p.Label.Contains(label, StringComparison.OrdinalIgnoreCase));
            if (pin == null) return false;
            PinClicked?.Invoke(this, new PinClickedEventArgs(pin));
            return true;
        }

        void IMapSurface.TapMyLocationButton() => MyLocationButtonClicked?.Invoke(this, new MyLocationButtonClickedEventArgs());

        void IMapSurface.Drag(double latitude, double longitude, double zoom) => MoveTo(new CameraPosition(new Position(latitude, longitude), zoom), true);
    }

    public class Geocoder
    {
        /// <summary>
        /// Google's geocoder is never asked. Every position gives one made-up street text built
        /// from its coordinates, rounded to four decimals.
        /// </summary>
        public Task<IEnumerable<string>> GetAddressesForPositionAsync(Position position)
            => Task.FromResult<IEnumerable<string>>(new[] { FormattableString.Invariant($"Street near {position.Latitude:0.0000}, {position.Longitude:0.0000}") });
    }
}

namespace Maui.GoogleMaps.Hosting
{
    public static class AppHostBuilderExtensions
    {
        /// <summary>
        /// The API key is ignored and nothing is registered, unlike the real extension, which sets
        /// up the platform map handlers.
        /// </summary>
        public static MauiAppBuilder UseGoogleMaps(this MauiAppBuilder builder, string apiKey = null) => builder;
    }
}
