/*
 * Builds an application theme in code: shared design values go into one style's resource
 * dictionary, and separate style sets apply some of them to windows, text blocks, text boxes and
 * labelled text blocks. Each Populate method fills a caller-supplied object, and each Create
 * method wraps it around a fresh instance. The base and typography setters look their values up by
 * key at runtime, so the variables style needs to be reachable up the resource tree from the
 * styled controls, or those setters find nothing.
 */
using System;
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
        /// <summary>
        /// Adds every theme key to the style's own resources. Plain values are stored directly.
        /// Brushes are stored as factories that run only when the key is first resolved.
        /// </summary>
        public static void PopulateVariablesStyle(IServiceProvider serviceProvider, Style style)
        {
            // The cast assumes the style's resources are a ResourceDictionary, which a new Style
            // provides; any other implementation makes it throw.
            var resources = (ResourceDictionary)style.Resources;
            // The 67 reserved slots match the number of Add and AddDeferred calls below. Change
            // the figure together with the entries so the dictionary does not grow midway.
            resources.EnsureCapacity(resources.Count + 67);

            // Add uses dictionary semantics, so calling this method twice on the same style, or on
            // one that already holds any of these keys, throws on the duplicate key.
            resources.Add("ThemePrimaryColor", Color.FromUInt32(4281951681u));
            resources.Add("ThemePrimaryDarkColor", Color.FromUInt32(4280433778u));
            resources.Add("ThemeSecondaryColor", Color.FromUInt32(4293294154u));
            resources.Add("ThemeSecondaryDarkColor", Color.FromUInt32(4289807897u));
            resources.Add("ThemeLightGray", Color.FromUInt32(4291611852u));
            resources.Add("ThemeMedGray", Color.FromUInt32(4286611584u));
            resources.Add("ThemeDarkGray", Color.FromUInt32(4281545523u));
            resources.Add("ThemeWhite", Color.FromUInt32(4294967295u));
            resources.Add("ThemeOffWhite", Color.FromUInt32(4294111986u));
            resources.Add("ThemeError", Color.FromUInt32(4291559424u));
            resources.Add("ThemeOverlayBg", Color.FromUInt32(858993472u));

            // Each factory receives the provider in use when the resource is resolved and falls
            // back to the provider captured from this method's argument when that one is null.
            resources.AddDeferred("ThemeBackgroundBrush", sp => ThemeBrushes.Background(sp ?? serviceProvider));
            resources.AddDeferred("ThemeForegroundBrush", sp => ThemeBrushes.Foreground(sp ?? serviceProvider));
            resources.AddDeferred("ThemeWhiteBrush", sp => ThemeBrushes.White(sp ?? serviceProvider));
            resources.AddDeferred("ThemeOffWhiteBrush", sp => ThemeBrushes.OffWhite(sp ?? serviceProvider));
            resources.AddDeferred("ThemeLightGrayBrush", sp => ThemeBrushes.LightGray(sp ?? serviceProvider));
            resources.AddDeferred("ThemeMedGrayBrush", sp => ThemeBrushes.MedGray(sp ?? serviceProvider));
            resources.AddDeferred("ThemeDarkGrayBrush", sp => ThemeBrushes.DarkGray(sp ?? serviceProvider));
            resources.AddDeferred("ThemePrimaryBrush", sp => ThemeBrushes.Primary(sp ?? serviceProvider));
            resources.AddDeferred("ThemePrimaryDarkBrush", sp => ThemeBrushes.PrimaryDark(sp ?? serviceProvider));
            resources.AddDeferred("ThemeSecondaryBrush", sp => ThemeBrushes.Secondary(sp ?? serviceProvider));
            resources.AddDeferred("ThemeSecondaryDarkBrush", sp => ThemeBrushes.SecondaryDark(sp ?? serviceProvider));
            resources.AddDeferred("ThemeDisabledBrush", sp => ThemeBrushes.Disabled(sp ?? serviceProvider));
            resources.AddDeferred("ThemeErrorBrush", sp => ThemeBrushes.Error(sp ?? serviceProvider));
            resources.AddDeferred("ThemeOverlayBgBrush", sp => ThemeBrushes.OverlayBg(sp ?? serviceProvider));
            resources.AddDeferred("SystemControlErrorTextForegroundBrush", sp => ThemeBrushes.SystemControlErrorTextForeground(sp ?? serviceProvider));

            // Font sizes and line height are plain doubles in device-independent units, so setters
            // that expect doubles can bind to them directly.
            resources.Add("FontSizeSmall", 13d);
            resources.Add("FontSizeNormal", 15d);
            resources.Add("FontSizeLarge", 17d);
            // The corner radii are uniform: 4 on every corner for small, 9 for large.
            resources.Add("BorderRadiusSmall", new CornerRadius(4d, 4d, 4d, 4d));
            resources.Add("BorderRadiusLarge", new CornerRadius(9d, 9d, 9d, 9d));
            resources.Add("BodyLineHeight", 27d);
            resources.Add("SpacingSmDouble", 12d);
            resources.Add("SpacingMsDouble", 18d);
            resources.Add("SpacingMdDouble", 30d);
            resources.Add("SpacingLgDouble", 36d);
            // The spacing scale is Sm 12, Ms 18, Md 30, Lg 36. Each step exists both as a raw
            // double and as a uniform Thickness with the same value, so edit both entries
            // together.
            resources.Add("SpacingSm", new Thickness(12d, 12d, 12d, 12d));
            resources.Add("SpacingMs", new Thickness(18d, 18d, 18d, 18d));
            resources.Add("SpacingMd", new Thickness(30d, 30d, 30d, 30d));
            resources.Add("SpacingLg", new Thickness(36d, 36d, 36d, 36d));
            // Thickness arguments are left, top, right, bottom, so SpacingBottomSm (0,0,0,12) adds
            // 12 only below and SpacingLeftSm (12,0,0,0) only on the left.
            resources.Add("SpacingBottomSm", new Thickness(0d, 0d, 0d, 12d));
            resources.Add("SpacingTopSm", new Thickness(0d, 12d, 0d, 0d));
            resources.Add("SpacingLeftSm", new Thickness(12d, 0d, 0d, 0d));
            resources.Add("SpacingRightSm", new Thickness(0d, 0d, 12d, 0d));
            resources.Add("SpacingBottomMs", new Thickness(0d, 0d, 0d, 18d));
            resources.Add("SpacingTopMs", new Thickness(0d, 18d, 0d, 0d));
            resources.Add("SpacingLeftMs", new Thickness(18d, 0d, 0d, 0d));
            resources.Add("SpacingRightMs", new Thickness(0d, 0d, 18d, 0d));
            resources.Add("SpacingBottomMd", new Thickness(0d, 0d, 0d, 30d));
            resources.Add("SpacingTopMd", new Thickness(0d, 30d, 0d, 0d));
            resources.Add("SpacingLeftMd", new Thickness(30d, 0d, 0d, 0d));
            resources.Add("SpacingRightMd", new Thickness(0d, 0d, 30d, 0d));
            resources.Add("SpacingBottomLg", new Thickness(0d, 0d, 0d, 36d));
            resources.Add("SpacingTopLg", new Thickness(0d, 36d, 0d, 0d));
            resources.Add("SpacingLeftLg", new Thickness(36d, 0d, 0d, 0d));
            resources.Add("SpacingRightLg", new Thickness(0d, 0d, 36d, 0d));
            // The shadow strings are parsed once here. The first three numbers are x offset, y
            // offset and blur, and the two four-number entries add a spread before the colour.
            resources.Add("ButtonShadow", BoxShadows.Parse("1 1 4 #80808080"));
            resources.Add("ButtonShadowHover", BoxShadows.Parse("4 4 16 #4d4d4d80"));
            resources.Add("DialogShadow", BoxShadows.Parse("1 1 16 8 #00000033"));
            resources.Add("CardShadow", BoxShadows.Parse("1 1 3 1 #cccccc"));

            // These keys override control-template resources by name, so they must keep the exact
            // spelling the controls look up.
            resources.AddDeferred("TextControlBorderBrushFocused", sp => ThemeBrushes.TextControlBorderFocused(sp ?? serviceProvider));
            resources.AddDeferred("TextControlForegroundFocused", sp => ThemeBrushes.TextControlForegroundFocused(sp ?? serviceProvider));
            resources.Add("TextControlBorderThemeThicknessFocused", new Thickness(1d, 1d, 1d, 1d));
            resources.AddDeferred("TextControlForegroundDisabled", sp => ThemeBrushes.TextControlForegroundDisabled(sp ?? serviceProvider));
            resources.AddDeferred("CheckBoxCheckBackgroundFillChecked", sp => ThemeBrushes.CheckBoxCheckBackgroundFillChecked(sp ?? serviceProvider));
            resources.AddDeferred("CheckBoxCheckBackgroundFillCheckedPointerOver", sp => ThemeBrushes.CheckBoxCheckBackgroundFillCheckedPointerOver(sp ?? serviceProvider));
            resources.AddDeferred("CheckBoxCheckBackgroundStrokeCheckedPointerOver", sp => ThemeBrushes.CheckBoxCheckBackgroundStrokeCheckedPointerOver(sp ?? serviceProvider));
        }

        /// <summary>
        /// Returns a new style holding only the resources. Nothing in it has a selector.
        /// </summary>
        public static Style CreateVariablesStyle(IServiceProvider serviceProvider)
        {
            var style = new Style();
            PopulateVariablesStyle(serviceProvider, style);
            return style;
        }

        /// <summary>
        /// Adds three styles in order: window font settings, then the line height for TextBlock and
        /// TextBox.
        /// </summary>
        public static void PopulateBaseStyles(IServiceProvider serviceProvider, Styles styles)
        {
            // OfType matches the exact style key only, so controls whose style key differs from
            // Window are not matched, unlike the Is selector used for TextBox below.
            var windowStyle = new Style(x => x.OfType<Window>());
            // The font source is a base URI plus a relative path. The wildcard loads every
            // matching LibreFranklin file, and the part after # names the family.
            windowStyle.Setters.Add(new Setter(TemplatedControl.FontFamilyProperty,
                new FontFamily(new Uri("avares://TELSALIA Local/GUI/Styles/Base.xaml"), "/GUI/Assets/Fonts/LibreFranklin/LibreFranklin*.ttf#Libre Franklin")));
            windowStyle.Setters.Add(new Setter(TemplatedControl.FontWeightProperty, FontWeight.Normal));
            // The dynamic resource is resolved by key against the tree at runtime, so the font
            // size follows any later replacement of FontSizeNormal instead of copying 15 now.
            windowStyle.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, new DynamicResourceExtension("FontSizeNormal")));
            windowStyle.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("ThemeForegroundBrush")));
            styles.Add(windowStyle);

            // Every TextBlock gets the 27 body line height. The label style below overrides size,
            // weight and padding but not line height.
            var textBlockStyle = new Style(x => x.OfType<TextBlock>());
            textBlockStyle.Setters.Add(new Setter(TextBlock.LineHeightProperty, new DynamicResourceExtension("BodyLineHeight")));
            styles.Add(textBlockStyle);

            // Is also matches types derived from TextBox.
            var textBoxStyle = new Style(x => x.Is<TextBox>());
            textBoxStyle.Setters.Add(new Setter(TextBox.LineHeightProperty, new DynamicResourceExtension("BodyLineHeight")));
            styles.Add(textBoxStyle);
        }

        public static Styles CreateBaseStyles(IServiceProvider serviceProvider)
        {
            var styles = new Styles();
            PopulateBaseStyles(serviceProvider, styles);
            return styles;
        }

        /// <summary>
        /// Styles TextBlocks carrying the label class. This adds only to them and relies on the
        /// base styles for font family and line height.
        /// </summary>
        public static void PopulateTypographyStyles(IServiceProvider serviceProvider, Styles styles)
        {
            // For a label, the result is size 13, bold, and padding SpacingTopSm (0,12,0,0), i.e.
            // 12 above the text and none elsewhere.
            var labelStyle = new Style(x => x.OfType<TextBlock>().Class("label"));
            labelStyle.Setters.Add(new Setter(TextBlock.FontSizeProperty, new DynamicResourceExtension("FontSizeSmall")));
            labelStyle.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeight.Bold));
            labelStyle.Setters.Add(new Setter(TextBlock.PaddingProperty, new DynamicResourceExtension("SpacingTopSm")));
            styles.Add(labelStyle);
        }

        /// <summary>
        /// Like the other Create methods, this gives a new collection that can be added next to the
        /// base styles.
        /// </summary>
        public static Styles CreateTypographyStyles(IServiceProvider serviceProvider)
        {
            var styles = new Styles();
            PopulateTypographyStyles(serviceProvider, styles);
            return styles;
        }
    }
}
