using System.Diagnostics.CodeAnalysis;
using MelviTec.Core.Exceptions;
using MelviTec.Extensions;
using MelviTec.Models;
using MelviTec.PageModels;
using MelviTec.Services;
using MelviTec.Services.NFC;
using Microsoft.Extensions.Logging;

namespace MelviTec.Pages;

public partial class WritePage : ContentPage
{
    /// <summary>
    /// Builds the dynamic UI stack from the current ParsedRecords list.
    /// </summary>
    public void BuildLoadRecordsStack()
    {
        // Clearing first keeps repeated rebuilds from stacking duplicate views; an empty
        // ParsedRecords list leaves the stack empty.
        RecordsStackLayout.Children.Clear();

        foreach (var record in _pageModel.ParsedRecords)
        {
            // Every record, whatever its type, gets the same view layout, and the Border's binding
            // context is that record, so its labels bind to it.
            View recordView = BuildLoadPhoneNumberRecordView(record);
            
            RecordsStackLayout.Children.Add(recordView);
        }
    }
    /// <summary>
    /// DataTemplate for records 
    /// </summary>
    private View BuildLoadPhoneNumberRecordView(PayloadRecord record) =>
		new Border
		{
            BindingContext = record,
            GestureRecognizers =
            {
                new TapGestureRecognizer
                {
                    // The command is read once here, so the tapped record itself is passed as the
                    // parameter to open that record.
                    Command = _pageModel.NavigateToPayloadRecordCommand,
                    CommandParameter = record
                }
            },
            Content = new HorizontalStackLayout()
            {
                Spacing = (double)App.Current.Resources["LayoutSpacing"],
                Children =
                {
                    new Label()
                    {
                        Padding = new Thickness(0,4,0,0),
                        FontFamily = "FluentUI",
                        FontSize = 40
                    }
                    .Bind(
						Label.TextProperty,
						getter: (PayloadRecord m) => m.Icon),

                	new VerticalStackLayout
                	{
                   	     Children =
                   	     {
                        	 new Label
                        	 {
                            	 // A locally set FontSize takes precedence over any font size in
                            	 // the style.
                            	 FontSize = 24,
                            	 Style = (Style)App.Current.Resources["HeaderLabelStyle"],
                        	 }
                        	 .Bind(
                            	 Label.TextProperty,
                            	 getter: (PayloadRecord m) => m.Type),
						
                	
                        	new Label
                        	{
                            	Style = (Style)App.Current.Resources["ContentLabelStyle2"],
                        	}
                        	.Bind(
                            	Label.TextProperty,
                            	getter: (PayloadRecord m) => m.Payload)
                     }

                }
            }
        }
    };

}
