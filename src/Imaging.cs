/*
 * Creates and resizes image files through the Windows imaging codecs. Each method opens a storage
 * file, decodes or builds pixel data, picks an encoder from the file extension and flushes the
 * encoded result into a stream. CreateSampleImage writes a fixed 2x2 bitmap. ScaleImageFile
 * re-encodes a file in place through an in-memory buffer, with a thumbnail fallback.
 * CreateScaledImageAsync writes a shrunken copy into another folder, or returns null when the
 * input already fits the byte limit.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Scriptorium
{
    static class Imaging
    {
        /// <summary>
        /// Overwrites the given file with a 2x2 test image in the format its extension names, and
        /// returns true once the encoder has flushed; failures surface as exceptions from the
        /// awaited calls.
        /// </summary>
        async static Task<bool> CreateSampleImage(StorageFile imageFile)
        {
            Guid imageEncoderId;

            // FileType keeps the leading dot and the string match is case-sensitive, so ".PNG" or
            // ".webp" falls through to the JPEG encoder.
            switch (imageFile.FileType)
            {
                case ".png":
                    imageEncoderId = BitmapEncoder.PngEncoderId;
                    break;
                case ".gif":
                    imageEncoderId = BitmapEncoder.GifEncoderId;
                    break;
                case ".bmp":
                    imageEncoderId = BitmapEncoder.BmpEncoderId;
                    break;
                case ".tiff":
                    imageEncoderId = BitmapEncoder.TiffEncoderId;
                    break;
                case ".jpg":
                case ".jpeg":
                default:
                    imageEncoderId = BitmapEncoder.JpegEncoderId;
                    break;
            }

            using var imageFileStream = await imageFile.OpenAsync(FileAccessMode.ReadWrite);
            // Truncating first means a file longer than the new encoding keeps no trailing bytes
            // of its old content.
            imageFileStream.Size = 0;
            var encoder = await BitmapEncoder.CreateAsync(imageEncoderId, imageFileStream);

            // Set some example pixels for the image to be created
            byte[] redPixelsForImage = 
            {
                255, 0, 0, 255,
                255, 0, 0, 255,
                255, 0, 0, 255,
                255, 0, 0, 255,
            };
            // Rgba8 uses four bytes per pixel, so 2 wide by 2 high needs 2*2*4 = 16 bytes, each
            // group one opaque red pixel with straight alpha.
            encoder.SetPixelData(BitmapPixelFormat.Rgba8,
                                         BitmapAlphaMode.Straight,
                                         2, //width
                                         2, //height
                                         96, //dpiX
                                         96, //dpiY
                                         redPixelsForImage);

            await encoder.FlushAsync();

            return true;
        }

        /// <summary>
        /// Transcodes into an in-memory stream, then truncates the file and copies the buffer back,
        /// so the encoder never writes into the stream the decoder is still reading from.
        /// </summary>
        async static void ScaleImageFile(StorageFile inputOutputFile)
        {
            try
            {
                using var fileStream = await inputOutputFile.OpenAsync(FileAccessMode.ReadWrite);
                using var stream = new InMemoryRandomAccessStream();
                var decoder = await BitmapDecoder.CreateAsync(fileStream);
                uint originalPixelWidth = decoder.PixelWidth;
                uint originalPixelHeight = decoder.PixelHeight;
                var encoder = await BitmapEncoder.CreateForTranscodingAsync(stream, decoder);

                // A scale of 1.0 keeps the original size; any other value multiplies both
                // dimensions, e.g. 0.5 on 800x600 gives 400x300, truncated by the uint casts.
                double scale = 1.0f;
                if (scale != 1.0f)
                {
                    encoder.BitmapTransform.ScaledWidth = (uint)(originalPixelWidth * scale);
                    encoder.BitmapTransform.ScaledHeight = (uint)(originalPixelHeight * scale);
                }

                encoder.BitmapTransform.InterpolationMode = BitmapInterpolationMode.Fant;

                // Asking for an embedded thumbnail can make the flush fail for formats that can't
                // hold one; the catch below handles that case.
                encoder.IsThumbnailGenerated = true;

                try
                {
                    await encoder.FlushAsync();
                }
                catch (Exception flushErr)
                {
                    const int WINCODEC_ERR_UNSUPPORTEDOPERATION = unchecked((int)0x88982F81);
                    // Only the unsupported-operation error turns thumbnails off; any other failure
                    // is rethrown to the outer catch.
                    if (flushErr.HResult != WINCODEC_ERR_UNSUPPORTEDOPERATION)
                    {
                        throw;
                    }
                    encoder.IsThumbnailGenerated = false;
                }

                // If the first flush failed because the format has no thumbnail support,
                // thumbnail generation is off and a second flush writes the image without one.
                if (!encoder.IsThumbnailGenerated)
                {
                    await encoder.FlushAsync();
                }

                // Both streams are rewound so the copy reads the buffer from its start and writes
                // over the file from its start, and the size reset drops any tail left when the
                // new encoding is shorter.
                stream.Seek(0);
                fileStream.Seek(0);
                fileStream.Size = 0;
                await RandomAccessStream.CopyAsync(stream, fileStream);
            }
            catch (Exception err)
            {
            }
        }

        // Scale the image down if necessary so its file size fits within a file size limit.
        // Scaling is done based on an assumption of a linear relationship between image dimensions and file size.

        internal static async Task<StorageFile> CreateScaledImageAsync(StorageFile inputFile, StorageFolder outputFolder, string outputFileName, uint maxOutputFileSizeInBytes)
        {
            var inputFileProps = await inputFile.GetBasicPropertiesAsync();
            var inputFileSize = inputFileProps.Size;
            // Pixel count grows with width times height, so shrinking each side by r scales the
            // area by r squared. For 4,000,000 bytes in and a 1,000,000 limit, the ratio is
            // sqrt(0.25) = 0.5. An empty input with a nonzero limit gives infinity, which leads to
            // the null return.
            var desiredScaleRatio = Math.Sqrt((double)maxOutputFileSizeInBytes / (double)inputFileSize);

            // On this path no output file is created, so the output folder is left untouched.
            if (desiredScaleRatio >= 1)
            {
                // The image doesn't need to be scaled.
                return null;
            }
            else
            {
                // Create an output file for the image serialization.
                var outputFile = await outputFolder.CreateFileAsync(outputFileName, CreationCollisionOption.ReplaceExisting);
                try
                {
                    using var imageInputStream = await inputFile.OpenAsync(FileAccessMode.Read);
                    using var imageOutputStream = await outputFile.OpenAsync(FileAccessMode.ReadWrite);

                    imageOutputStream.Size = 0;

                    // Decode the image from the input file
                    var imageDecoder = await BitmapDecoder.CreateAsync(imageInputStream);
                    // The oriented sizes account for EXIF rotation and give the dimensions passed
                    // to the encoder below.
                    var originalPixelHeight = imageDecoder.OrientedPixelHeight;
                    var originalPixelWidth = imageDecoder.OrientedPixelWidth;

                    var imageScaleTransform = new BitmapTransform();
                    // Determine the size of the image after scaling
                    if (desiredScaleRatio != 1)
                    {
                        imageScaleTransform.ScaledHeight = (uint)(imageDecoder.PixelHeight * desiredScaleRatio);
                        imageScaleTransform.ScaledWidth = (uint)(imageDecoder.PixelWidth * desiredScaleRatio);
                    }
                    
                    // Use the high quality Fant interpolation mode
                    imageScaleTransform.InterpolationMode = BitmapInterpolationMode.Fant;

                    // Determine the pixel format of the image
                    var pixelFormat = imageDecoder.BitmapPixelFormat;
                    var alphaMode = imageDecoder.BitmapAlphaMode;

                    // Get the raw pixel data of the image
                    var pixelData = await imageDecoder.GetPixelDataAsync(
                        pixelFormat, alphaMode, imageScaleTransform,
                        ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb);
                    var imageBuffer = pixelData.DetachPixelData();

                    // Serialize the image
                    var imageEncoderId = outputFile.FileType switch
                    {
                        ".png" => BitmapEncoder.PngEncoderId,
                        ".gif" => BitmapEncoder.GifEncoderId,
                        ".bmp" => BitmapEncoder.BmpEncoderId,
                        ".tiff" => BitmapEncoder.TiffEncoderId,
                        ".jpg" or ".jpeg" => BitmapEncoder.JpegEncoderId,
                        _ => BitmapEncoder.JpegEncoderId,
                    };
                    var imageEncoder = await BitmapEncoder.CreateAsync(imageEncoderId, imageOutputStream);
                    // Dimensions are scaled and truncated like the transform, e.g. 1000x800 at 0.5
                    // gives 500x400; DPI is carried over from the input.
                    imageEncoder.SetPixelData(pixelFormat, alphaMode, (uint)(originalPixelWidth * desiredScaleRatio), (uint)(originalPixelHeight * desiredScaleRatio), imageDecoder.DpiX, imageDecoder.DpiY, imageBuffer);
                    await imageEncoder.FlushAsync();
                }
                catch (Exception err)
                {
                    // Scaled image creation failed. Remove the incomplete output file.
                    await outputFile.DeleteAsync(StorageDeleteOption.PermanentDelete);
                    outputFile = null;
                    // The exception propagates only after the partial file is deleted, so callers
                    // never receive a half-written file.
                    throw err;
                }

                return outputFile;
            }
        }
    }
}
