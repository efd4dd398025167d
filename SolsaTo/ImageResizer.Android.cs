/*
 * Decodes image bytes into an Android bitmap, scales it either by a factor or to exact pixel
 * sizes, and re-encodes the result as JPEG. The async overloads contain no await, so they do the
 * same synchronous work and return a completed task.
 */
using System.IO;
using System.Threading.Tasks;
using Android.Graphics;

namespace SolsaTo
{
public static class ImageResizer
{
    public static async Task<byte[]> ResizeImage(
        byte[] imageData,
        int width,
        int height)
    {
        return ResizeImageAndroid(imageData, width, height);
    }

    public static async Task<byte[]> ResizeImage(
        byte[] imageData,
        float percent,
        int quality)
    {
        return ResizeImageAndroid(imageData, percent, quality);
    }

    /// <summary>
    /// percent is a scale factor, not a number out of 100. For example, 0.5 on a 2000x1000 image
    /// gives 1000x500, and fractional sizes are truncated. quality is the JPEG quality passed to
    /// Compress.
    /// </summary>
    public static byte[] ResizeImageAndroid(
    byte[] imageData,
    float percent, int quality = 100)
    {
        // Load the bitmap
        using Bitmap originalImage = BitmapFactory.DecodeByteArray(imageData, 0, imageData.Length);
        int width = (int)(originalImage.Width* percent);
        int height = (int)(originalImage.Height * percent);

        using Bitmap resizedImage = Bitmap.CreateScaledBitmap(originalImage, width, height, true);
        using (MemoryStream ms = new MemoryStream())
        {
            resizedImage.Compress(Bitmap.CompressFormat.Jpeg, quality, ms);
            return ms.ToArray();
        }
    }

    public static byte[] ResizeImageAndroid(
byte[] imageData,
int width, int height)
    {
        // Load the bitmap
        using Bitmap originalImage = BitmapFactory.DecodeByteArray(imageData, 0, imageData.Length);
        // Aspect ratio is not kept. Whole-number sizes pick this overload, not the percent one.
        using Bitmap resizedImage = Bitmap.CreateScaledBitmap(originalImage, width, height, true);
        using (MemoryStream ms = new MemoryStream())
        {
            // Always encodes at full JPEG quality, whatever format the input bytes were in.
            resizedImage.Compress(Bitmap.CompressFormat.Jpeg, 100, ms);
            return ms.ToArray();
        }
    }

}
}
