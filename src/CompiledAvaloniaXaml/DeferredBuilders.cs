/*
 * Builds, on demand, the Button's template and the theme brushes, each from the service provider
 * that the compiled XAML passes in. ButtonTemplate.Build creates one ContentPresenter whose look
 * and content are template-bound to the Button it is applied to, then registers it by name if the
 * provider offers a name scope. ThemeBrushes maps each resource key to one of a small set of
 * packed colour values. Every call makes a new SolidColorBrush, so keys that share a colour still
 * get separate brush objects.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Media;

namespace CompiledAvaloniaXaml
{
    /// <summary>
    /// The Button template.
    /// </summary>
    public static class ButtonTemplate
    {
        /// <summary>
        /// Returns the presenter as the template's single root, so anything that walks the template
        /// finds only this one element.
        /// </summary>
        public static object Build(IServiceProvider serviceProvider)
        {
            // Each TemplateBinding entry ties a presenter property to the same-named property of
            // the templated control. Setting Background, Padding or Content on the Button
            // therefore reaches the presenter without further code.
            var presenter = new ContentPresenter
            {
                Name = "PART_ContentPresenter",
                [!ContentPresenter.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty),
                [!ContentPresenter.CornerRadiusProperty] = new TemplateBinding(TemplatedControl.CornerRadiusProperty),
                [!ContentPresenter.PaddingProperty] = new TemplateBinding(TemplatedControl.PaddingProperty),
                [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
                [!ContentPresenter.ContentTemplateProperty] = new TemplateBinding(ContentControl.ContentTemplateProperty),
                [!ContentPresenter.HorizontalContentAlignmentProperty] = new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty),
                [!ContentPresenter.VerticalContentAlignmentProperty] = new TemplateBinding(ContentControl.VerticalContentAlignmentProperty),
            };
            (serviceProvider.GetService(typeof(INameScope)) as INameScope)?.Register(presenter.Name, presenter);
            // If the provider has no INameScope, the `as` cast and the null-conditional call skip
            // registration. The presenter is still returned, but it can't be found by its name.
            return presenter;
        }
    }

    /// <summary>
    /// The deferred brushes of AppStyles.PopulateVariablesStyle, each of its key's theme colour.
    /// </summary>
    public static class ThemeBrushes
    {
        /// <summary>
        /// Packed colour values for Color.FromUInt32. Several keys below reuse each one, so
        /// changing a value here recolours every key that uses it.
        /// </summary>
        private const uint primary = 4281951681u;
        private const uint primaryDark = 4280433778u;
        private const uint secondary = 4293294154u;
        private const uint secondaryDark = 4289807897u;
        private const uint lightGray = 4291611852u;
        private const uint medGray = 4286611584u;
        private const uint darkGray = 4281545523u;
        private const uint white = 4294967295u;
        private const uint offWhite = 4294111986u;
        private const uint error = 4291559424u;
        private const uint overlayBg = 858993472u;

        /// <summary>
        /// A fresh brush on every call: Background and White, for example, get equal but distinct
        /// SolidColorBrush objects.
        /// </summary>
        private static object brush(uint color) => new SolidColorBrush(Color.FromUInt32(color));

        /// <summary>
        /// Every builder here ignores its provider argument. The result depends only on the
        /// constant it passes to brush.
        /// </summary>
        public static object Background(IServiceProvider serviceProvider) => brush(white);
        public static object Foreground(IServiceProvider serviceProvider) => brush(darkGray);
        public static object White(IServiceProvider serviceProvider) => brush(white);
        public static object OffWhite(IServiceProvider serviceProvider) => brush(offWhite);
        public static object LightGray(IServiceProvider serviceProvider) => brush(lightGray);
        public static object MedGray(IServiceProvider serviceProvider) => brush(medGray);
        public static object DarkGray(IServiceProvider serviceProvider) => brush(darkGray);
        public static object Primary(IServiceProvider serviceProvider) => brush(primary);
        public static object PrimaryDark(IServiceProvider serviceProvider) => brush(primaryDark);
        public static object Secondary(IServiceProvider serviceProvider) => brush(secondary);
        public static object SecondaryDark(IServiceProvider serviceProvider) => brush(secondaryDark);
        /// <summary>
        /// Disabled reuses lightGray, so it changes whenever LightGray's colour does.
        /// </summary>
        public static object Disabled(IServiceProvider serviceProvider) => brush(lightGray);
        public static object Error(IServiceProvider serviceProvider) => brush(error);
        public static object OverlayBg(IServiceProvider serviceProvider) => brush(overlayBg);
        /// <summary>
        /// Shares the error colour with Error; the two keys can only diverge by giving this one its
        /// own constant.
        /// </summary>
        public static object SystemControlErrorTextForeground(IServiceProvider serviceProvider) => brush(error);
        public static object TextControlBorderFocused(IServiceProvider serviceProvider) => brush(primary);
        public static object TextControlForegroundFocused(IServiceProvider serviceProvider) => brush(darkGray);
        public static object TextControlForegroundDisabled(IServiceProvider serviceProvider) => brush(medGray);
        /// <summary>
        /// The checked-and-hovered check box fill and stroke both use primaryDark, while the plain
        /// checked fill uses primary.
        /// </summary>
        public static object CheckBoxCheckBackgroundFillChecked(IServiceProvider serviceProvider) => brush(primary);
        public static object CheckBoxCheckBackgroundFillCheckedPointerOver(IServiceProvider serviceProvider) => brush(primaryDark);
        public static object CheckBoxCheckBackgroundStrokeCheckedPointerOver(IServiceProvider serviceProvider) => brush(primaryDark);
    }
}
