/*
 * Exposes an immutable description of one page image as a Windows Runtime class: its page number,
 * width, height, bleed box and image string, all set once by the constructor and read through
 * getter-only properties. The metadata attributes make the class activatable both through its
 * parameterless constructor and through the IPageDescriptorFactory interface, and mark it agile so
 * instances can be used from any thread without marshaling.
 */
namespace Scriptorium
{

    [global::Windows.Foundation.Metadata.Version(16777216U)]
    [global::Windows.Foundation.Metadata.Activatable(16777216U)]
    [global::Windows.Foundation.Metadata.Activatable(typeof(global::Scriptorium.IPageDescriptorFactory), 16777216U)]
    [global::Windows.Foundation.Metadata.Threading(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
    [global::Windows.Foundation.Metadata.MarshalingBehavior(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
    public sealed partial class PageDescriptor : global::Scriptorium.IPageDescriptor
    {
        internal readonly uint pageImageNumber;

        internal readonly float pageImageWidth;

        internal readonly float pageImageHeight;

        internal readonly string pageImage;

        internal readonly global::Windows.Foundation.Rect bleedBox;

        /// <summary>
        /// Leaves every field at its default: the number and sizes are 0, the bleed box is all zero
        /// and the image string is null.
        /// </summary>
        public PageDescriptor()
        {
        }

        public PageDescriptor([global::System.Runtime.InteropServices.In] uint pageNumber, [global::System.Runtime.InteropServices.In] float pageWidth, [global::System.Runtime.InteropServices.In] float pageHeight, [global::System.Runtime.InteropServices.In] global::Windows.Foundation.Rect bleedBox, [global::System.Runtime.InteropServices.In] string pageImage)
        {
            pageImageNumber = pageNumber;
            this.bleedBox = bleedBox;
            this.pageImage = pageImage;
            pageImageWidth = pageWidth;
            pageImageHeight = pageHeight;
        }

        public uint PageImageNumber
        {
            get => pageImageNumber;
        }

        public string PageImage
        {
            get => pageImage;
        }

        public global::Windows.Foundation.Rect BleedBox
        {
            get => bleedBox;
        }

        public float PageImageWidth
        {
            get => pageImageWidth;
        }

        public float PageImageHeight
        {
            get => pageImageHeight;
        }
    }
}
