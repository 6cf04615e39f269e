/*
 * Builds Avalonia styles in code for text inputs and their validation errors, card and overlay
 * borders, and code viewers. Each group has a Populate method that appends its styles to a
 * caller-supplied Styles collection, and a Create method that fills a new collection through it.
 * Most setter values are DynamicResourceExtension lookups by key, so brushes, spacing, radii and
 * font sizes come from resources at runtime. The serviceProvider argument is passed along but
 * never read here.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml
{
	public partial class AppStyles
	{
		public static void PopulateFormControlStyles(IServiceProvider serviceProvider, Styles styles)
		{
			// Base look for every TextBox. Only the border thickness is fixed, at 1 on each side;
			// every other value comes from a resource key.
			Style textBox = new Style(x => x.OfType<TextBox>());
			textBox.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, new DynamicResourceExtension("FontSizeLarge")));
			textBox.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new DynamicResourceExtension("SpacingSm")));
			textBox.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new DynamicResourceExtension("BorderRadiusSmall")));
			textBox.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1.0, 1.0, 1.0, 1.0)));
			textBox.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("ThemeMedGrayBrush")));
			styles.Add(textBox);

			// Reaches into the TextBox template to the Border named PART_BorderElement, and only
			// while the TextBox has the :error pseudo-class, so invalid input gets a 2-unit border
			// instead of 1.
			Style errorBorder = new Style(x => x.OfType<TextBox>().Class(":error").Template().OfType<Border>().Name("PART_BorderElement"));
			errorBorder.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(2.0, 2.0, 2.0, 2.0)));
			styles.Add(errorBorder);

			// Either branch matches: any TextBlock nested inside a DataValidationErrors, or a
			// TextBlock given the class "error". Both get the same error colour, normal size and
			// bold weight.
			Style errorText = new Style(x => Selectors.Or(new List<Selector>
			{
				x.OfType<DataValidationErrors>().Descendant().OfType<TextBlock>(),
				x.OfType<TextBlock>().Class("error")
			}));
			errorText.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("ThemeErrorBrush")));
			errorText.Setters.Add(new Setter(TextBlock.FontSizeProperty, new DynamicResourceExtension("FontSizeNormal")));
			errorText.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeight.Bold));
			styles.Add(errorText);
		}

		/// <summary>
		/// Populate appends to the given collection; Create wraps it in a new Styles.
		/// </summary>
		public static Styles CreateFormControlStyles(IServiceProvider serviceProvider)
		{
			Styles styles = new Styles();
			PopulateFormControlStyles(serviceProvider, styles);
			return styles;
		}

		public static void PopulateCardStyles(IServiceProvider serviceProvider, Styles styles)
		{
			Style card = new Style(x => x.OfType<Border>().Class("card"));
			card.Setters.Add(new Setter(Border.BoxShadowProperty, new DynamicResourceExtension("CardShadow")));
			// Border inherits Decorator's Padding property, so it is set through Decorator.
			card.Setters.Add(new Setter(Decorator.PaddingProperty, new DynamicResourceExtension("SpacingMd")));
			card.Setters.Add(new Setter(Border.CornerRadiusProperty, new DynamicResourceExtension("BorderRadiusSmall")));
			card.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("ThemeWhiteBrush")));
			styles.Add(card);
		}

		public static Styles CreateCardStyles(IServiceProvider serviceProvider)
		{
			Styles styles = new Styles();
			PopulateCardStyles(serviceProvider, styles);
			return styles;
		}

		public static void PopulateOverlayStyles(IServiceProvider serviceProvider, Styles styles)
		{
			// Same padding and background as a card, but it uses DialogShadow and
			// BorderRadiusLarge instead of CardShadow and BorderRadiusSmall.
			Style overlay = new Style(x => x.OfType<Border>().Class("overlay"));
			overlay.Setters.Add(new Setter(Border.BoxShadowProperty, new DynamicResourceExtension("DialogShadow")));
			overlay.Setters.Add(new Setter(Decorator.PaddingProperty, new DynamicResourceExtension("SpacingMd")));
			overlay.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("ThemeWhiteBrush")));
			overlay.Setters.Add(new Setter(Border.CornerRadiusProperty, new DynamicResourceExtension("BorderRadiusLarge")));
			styles.Add(overlay);
		}

		public static Styles CreateOverlayStyles(IServiceProvider serviceProvider)
		{
			Styles styles = new Styles();
			PopulateOverlayStyles(serviceProvider, styles);
			return styles;
		}

		public static void PopulateCodeStyles(IServiceProvider serviceProvider, Styles styles)
		{
			// The avares URI points into an assembly resource and serves as the base for the
			// relative font path below.
			Uri baseUri = new Uri("avares://TELSALIA Local/GUI/Styles/Code.xaml");
			Style code = new Style(x => x.OfType<ScrollViewer>().Class("code"));
			code.Setters.Add(new Setter(TemplatedControl.FontWeightProperty, FontWeight.Normal));
			// The wildcard picks up every FiraCode*.ttf file under that folder, and the part after
			// # chooses the family name within them.
			code.Setters.Add(new Setter(TemplatedControl.FontFamilyProperty, new FontFamily(baseUri, "/GUI/Assets/Fonts/FiraCode/FiraCode*.ttf#Fira Code")));
			styles.Add(code);
		}

		public static Styles CreateCodeStyles(IServiceProvider serviceProvider)
		{
			Styles styles = new Styles();
			PopulateCodeStyles(serviceProvider, styles);
			return styles;
		}
	}
}
