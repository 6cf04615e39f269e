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
    public static class XamlClosure_1
    {
        public static object Build_1(IServiceProvider serviceProvider)
        {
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
            return presenter;
        }
    }

    /// <summary>
    /// The deferred brushes of AppStyles.PopulateVariablesStyle, each of its key's theme colour.
    /// </summary>
    public static class XamlClosure_2
    {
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

        private static object brush(uint color) => new SolidColorBrush(Color.FromUInt32(color));

        public static object Build_1(IServiceProvider serviceProvider) => brush(white);
        public static object Build_2(IServiceProvider serviceProvider) => brush(darkGray);
        public static object Build_3(IServiceProvider serviceProvider) => brush(white);
        public static object Build_4(IServiceProvider serviceProvider) => brush(offWhite);
        public static object Build_5(IServiceProvider serviceProvider) => brush(lightGray);
        public static object Build_6(IServiceProvider serviceProvider) => brush(medGray);
        public static object Build_7(IServiceProvider serviceProvider) => brush(darkGray);
        public static object Build_8(IServiceProvider serviceProvider) => brush(primary);
        public static object Build_9(IServiceProvider serviceProvider) => brush(primaryDark);
        public static object Build_10(IServiceProvider serviceProvider) => brush(secondary);
        public static object Build_11(IServiceProvider serviceProvider) => brush(secondaryDark);
        public static object Build_12(IServiceProvider serviceProvider) => brush(lightGray);
        public static object Build_13(IServiceProvider serviceProvider) => brush(error);
        public static object Build_14(IServiceProvider serviceProvider) => brush(overlayBg);
        public static object Build_15(IServiceProvider serviceProvider) => brush(error);
        public static object Build_16(IServiceProvider serviceProvider) => brush(primary);
        public static object Build_17(IServiceProvider serviceProvider) => brush(darkGray);
        public static object Build_18(IServiceProvider serviceProvider) => brush(medGray);
        public static object Build_19(IServiceProvider serviceProvider) => brush(primary);
        public static object Build_20(IServiceProvider serviceProvider) => brush(primaryDark);
        public static object Build_21(IServiceProvider serviceProvider) => brush(primaryDark);
    }
}
