// Stand-in for the WebView2 renderer, whose runtime is Windows-only; placeholder until written.
namespace Microsoft.Web.WebView2.Core { public class Placeholder {} }
namespace Microsoft.Web.WebView2.WinForms { public class WebView2 : Control {} }
