// Namespaces that the code in src/ names only in `using` lines. An empty namespace declaration does not reach
// another assembly (metadata knows namespaces only through their types), so each gets one internal marker type.
// Some of these also hold real stand-in types from other files; the marker does no harm there.

namespace ObriLin { static class UsingOnlyNamespaceMarker { } }
namespace SXML { static class UsingOnlyNamespaceMarker { } }
namespace Scriptorium.Storage { static class UsingOnlyNamespaceMarker { } }
namespace Windows.ApplicationModel.Activation { static class UsingOnlyNamespaceMarker { } }
namespace Windows.ApplicationModel.Core { static class UsingOnlyNamespaceMarker { } }
namespace Windows.Data.Html { static class UsingOnlyNamespaceMarker { } }
namespace Windows.Data.Json { static class UsingOnlyNamespaceMarker { } }
namespace Windows.Data.Pdf { static class UsingOnlyNamespaceMarker { } }
namespace Windows.Data.Xml.Dom { static class UsingOnlyNamespaceMarker { } }
namespace Windows.Globalization.DateTimeFormatting { static class UsingOnlyNamespaceMarker { } }
namespace Windows.Graphics.Imaging { static class UsingOnlyNamespaceMarker { } }
namespace Windows.Media { static class UsingOnlyNamespaceMarker { } }
namespace Windows.Media.MediaProperties { static class UsingOnlyNamespaceMarker { } }
namespace Windows.Media.SpeechRecognition { static class UsingOnlyNamespaceMarker { } }
namespace Windows.Media.SpeechSynthesis { static class UsingOnlyNamespaceMarker { } }
namespace Windows.Storage { static class UsingOnlyNamespaceMarker { } }
namespace Windows.Storage.AccessCache { static class UsingOnlyNamespaceMarker { } }
namespace Windows.Storage.FileProperties { static class UsingOnlyNamespaceMarker { } }
namespace Windows.Storage.Pickers { static class UsingOnlyNamespaceMarker { } }
namespace Windows.Storage.Search { static class UsingOnlyNamespaceMarker { } }
namespace Windows.Storage.Streams { static class UsingOnlyNamespaceMarker { } }
namespace Windows.UI { static class UsingOnlyNamespaceMarker { } }
namespace Windows.UI.Core { static class UsingOnlyNamespaceMarker { } }
namespace Windows.UI.Popups { static class UsingOnlyNamespaceMarker { } }
namespace Windows.UI.Xaml { static class UsingOnlyNamespaceMarker { } }
namespace Windows.UI.Xaml.Controls { static class UsingOnlyNamespaceMarker { } }
namespace Windows.UI.Xaml.Controls.Primitives { static class UsingOnlyNamespaceMarker { } }
namespace Windows.UI.Xaml.Data { static class UsingOnlyNamespaceMarker { } }
namespace Windows.UI.Xaml.Documents { static class UsingOnlyNamespaceMarker { } }
namespace Windows.UI.Xaml.Input { static class UsingOnlyNamespaceMarker { } }
namespace Windows.UI.Xaml.Media { static class UsingOnlyNamespaceMarker { } }
namespace Windows.UI.Xaml.Media.Animation { static class UsingOnlyNamespaceMarker { } }
namespace Windows.UI.Xaml.Media.Imaging { static class UsingOnlyNamespaceMarker { } }
namespace Windows.UI.Xaml.Navigation { static class UsingOnlyNamespaceMarker { } }
namespace Windows.Web.Http { static class UsingOnlyNamespaceMarker { } }
namespace Windows.Web.Http.Headers { static class UsingOnlyNamespaceMarker { } }
