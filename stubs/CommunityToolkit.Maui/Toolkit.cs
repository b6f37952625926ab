// Replacement for CommunityToolkit.Maui and CommunityToolkit.Maui.Markup, which the NuGet registry
// here does not serve: only the members MelviTec's XAML and code use.
using System.Globalization;
using System.Reflection;
using System.Windows.Input;
using Microsoft.Maui.Controls.Internals;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Behaviors")]
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Converters")]

namespace CommunityToolkit.Maui.Behaviors
{
    /// <summary>
    /// Runs Command when the element it is attached to raises the event named EventName; the
    /// command is bound against that element's BindingContext.
    /// </summary>
    public class EventToCommandBehavior : Behavior<VisualElement>
    {
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(EventToCommandBehavior));

        private VisualElement? _element;
        private EventInfo? _event;
        private Delegate? _handler;

        public string EventName { get; set; } = "";

        public ICommand? Command
        {
            get => (ICommand?)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        protected override void OnAttachedTo(VisualElement bindable)
        {
            base.OnAttachedTo(bindable);
            _element = bindable;
            BindingContext = bindable.BindingContext;
            bindable.BindingContextChanged += OnBindingContextChanged;
            _event = bindable.GetType().GetEvent(EventName) ?? throw new ArgumentException($"No event {EventName} on {bindable.GetType()}");
            _handler = Delegate.CreateDelegate(_event.EventHandlerType!, this, GetType().GetMethod(nameof(OnEvent), BindingFlags.NonPublic | BindingFlags.Instance)!);
            _event.AddEventHandler(bindable, _handler);
        }

        protected override void OnDetachingFrom(VisualElement bindable)
        {
            _event?.RemoveEventHandler(bindable, _handler);
            bindable.BindingContextChanged -= OnBindingContextChanged;
            _element = null;
            base.OnDetachingFrom(bindable);
        }

        private void OnBindingContextChanged(object? sender, EventArgs e) => BindingContext = _element?.BindingContext;

        private void OnEvent(object? sender, EventArgs e)
        {
            if (Command?.CanExecute(null) == true) Command.Execute(null);
        }
    }
}

namespace CommunityToolkit.Maui.Converters
{
    public class InvertedBoolConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;
    }
}

namespace CommunityToolkit.Maui.Alerts
{
    /// <summary>A short notice; with no screen here, Show prints its text.</summary>
    public class Toast
    {
        private string _text = "";

        public static Toast Make(string text) => new() { _text = text };

        public Task Show()
        {
            Console.WriteLine($"[toast] {_text}");
            return Task.CompletedTask;
        }
    }
}

namespace CommunityToolkit.Maui.Markup
{
    public static class BindableObjectExtensions
    {
        /// <summary>Binds the property to what getter reads from the BindingContext.</summary>
        public static TBindable Bind<TBindable, TBindingContext, TSource>(this TBindable bindable,
            BindableProperty targetProperty, Func<TBindingContext, TSource> getter) where TBindable : BindableObject
        {
            bindable.SetBinding(targetProperty, new TypedBinding<TBindingContext, TSource>(
                context => (getter(context), true), null, []));
            return bindable;
        }
    }
}

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        /// <summary>The replacement needs no handlers or services, so this registers nothing.</summary>
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Markup
{
    public static class AppBuilderExtensions
    {
        /// <summary>The replacement needs no handlers or services, so this registers nothing.</summary>
        public static MauiAppBuilder UseMauiCommunityToolkitMarkup(this MauiAppBuilder builder) => builder;
    }
}
