// Replacement for Syncfusion.Maui.Toolkit, which the NuGet registry here does not serve: only the
// members MelviTec's XAML and code use. A popup is shown as a child of the current page, over it.
namespace Syncfusion.Maui.Toolkit.Popup
{
    public class PopupStyle
    {
        public CornerRadius CornerRadius { get; set; }
        public bool HasShadow { get; set; }
    }

    public class SfPopup : ContentView
    {
        public static readonly BindableProperty IsOpenProperty = BindableProperty.Create(
            nameof(IsOpen), typeof(bool), typeof(SfPopup), false,
            propertyChanged: (popup, _, isOpen) => ((SfPopup)popup).OnIsOpenChanged((bool)isOpen));

        public static readonly BindableProperty PopupStyleProperty = BindableProperty.Create(
            nameof(PopupStyle), typeof(PopupStyle), typeof(SfPopup));

        public bool IsOpen
        {
            get => (bool)GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }

        public PopupStyle? PopupStyle
        {
            get => (PopupStyle?)GetValue(PopupStyleProperty);
            set => SetValue(PopupStyleProperty, value);
        }

        public DataTemplate? ContentTemplate { get; set; }
        public DataTemplate? HeaderTemplate { get; set; }
        public View? Header { get; private set; }
        public bool IsFullScreen { get; private set; }
        public bool ShowHeader { get; set; } = true;
        public bool StaysOpen { get; set; }
        public bool ShowCloseButton { get; set; }
        public bool ShowOverlayAlways { get; set; } = true;
        public double HeaderHeight { get; set; }
        public int AbsoluteX { get; set; }
        public int AbsoluteY { get; set; }

        public void Show() => Show(false);

        public void Show(bool isFullScreen)
        {
            IsFullScreen = isFullScreen;
            IsOpen = true;
        }

        private void OnIsOpenChanged(bool isOpen)
        {
            if (!isOpen) return;
            Parent ??= Shell.Current?.CurrentPage;
            Content ??= ContentTemplate?.CreateContent() as View;
            if (ShowHeader) Header ??= HeaderTemplate?.CreateContent() as View;
        }
    }
}

namespace Syncfusion.Maui.Toolkit.TextInputLayout
{
    /// <summary>Holds its Entry or Editor under a hint.</summary>
    public class SfTextInputLayout : ContentView
    {
        public string? Hint { get; set; }
    }
}

namespace Syncfusion.Maui.Toolkit.Hosting
{
    public static class AppBuilderExtensions
    {
        /// <summary>The replacement needs no handlers or services, so this registers nothing.</summary>
        public static MauiAppBuilder ConfigureSyncfusionToolkit(this MauiAppBuilder builder) => builder;
    }
}
