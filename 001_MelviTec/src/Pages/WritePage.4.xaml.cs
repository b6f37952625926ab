using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace MelviTec.Pages;

public partial class WritePage : ContentPage
{
	private sealed partial class bu
	{
		internal object LoadDataTemplate()
		{
			var grid = new Grid
			{
				RowDefinitions =
				{
					new RowDefinition { Height = GridLength.Auto },
					new RowDefinition { Height = GridLength.Star }
				}
			};

			var divider = new StackLayout();
			// Colour switches with the app's light or dark theme.
			divider.SetAppTheme<object>(VisualElement.BackgroundColorProperty, FindResource("FilledInputBackgroundLight"), FindResource("FilledInputBackgroundDark"));
			divider.HeightRequest = 2.0;
			grid.Children.Add(divider);

			var label = new Label();
			Grid.SetRow(label, 1);
			label.Margin = new Thickness(0.0, 24.0, 0.0, 0.0);
			label.Padding = new Thickness(24.0, 0.0);
			label.LineBreakMode = LineBreakMode.WordWrap;
			label.SetValue(VisualElement.StyleProperty, FindResource("ContentLabelStyle"));
			label.Text = "NFC tag written successfully";
			grid.Children.Add(label);

			return grid;
		}

		private object FindResource(string key)
		{
			// First match in parentValues wins; application resources are only a fallback.
			foreach (object parent in parentValues)
			{
				// Checking IsResourcesCreated avoids creating an empty Resources dictionary on
				// each parent.
				if (parent is IResourcesProvider provider && provider.IsResourcesCreated && provider.Resources.TryGetValue(key, out object value))
				{
					return value;
				}
			}

			if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out object appValue))
			{
				return appValue;
			}

			// A missing key fails the whole template instead of leaving it unstyled.
			throw new KeyNotFoundException($"StaticResource not found for key {key}");
		}
	}
}
