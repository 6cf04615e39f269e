namespace CompiledAvaloniaXaml {
    using System;
    using System.Globalization;
    using Avalonia;
    using Avalonia.Animation;
    using Avalonia.Controls;
    using Avalonia.Controls.Presenters;
    using Avalonia.Controls.Primitives;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Markup.Xaml.Templates;
    using Avalonia.Markup.Xaml.XamlIl.Runtime;
    using Avalonia.Media;
    using Avalonia.Styling;

    public partial class AppStyles {
        static public void PopulateButtonStyles(IServiceProvider serviceProvider, Styles rootInstance) {
            var codeContext = new XamlIlContext.Context<Styles>(serviceProvider, new object[] { StyleServiceKey.Singleton }, "avares://TELSALIA Local/GUI/Styles/Button.xaml");
            codeContext.RootObject = rootInstance;
            codeContext.IntermediateRoot = rootInstance;
            codeContext.PushParent(rootInstance);

            // Button
            var buttonStyle = new Style { Selector = Selectors.OfType(null, typeof(Button)) };
            codeContext.PushParent(buttonStyle);
            buttonStyle.Setters.Add(ResourceSetter(TemplatedControl.BackgroundProperty, "ThemePrimaryBrush"));
            buttonStyle.Setters.Add(ResourceSetter(TemplatedControl.ForegroundProperty, "ThemeWhiteBrush"));
            buttonStyle.Setters.Add(ResourceSetter(TemplatedControl.FontSizeProperty, "FontSizeLarge"));
            buttonStyle.Setters.Add(ResourceSetter(TemplatedControl.PaddingProperty, "SpacingSm"));
            buttonStyle.Setters.Add(ResourceSetter(TemplatedControl.CornerRadiusProperty, "BorderRadiusLarge"));
            // Parses the string "none" with the invariant culture, so the result does not depend
            // on the machine's locale.
            buttonStyle.Setters.Add(new Setter {
                Property = Visual.RenderTransformProperty,
                Value = new TransformConverter().ConvertFrom(null, CultureInfo.InvariantCulture, "none")
            });
            // The template content is deferred, so each templated Button gets its own
            // ContentPresenter from ButtonTemplate.Build.
            buttonStyle.Setters.Add(new Setter {
                Property = TemplatedControl.TemplateProperty,
                Value = new ControlTemplate {
                    Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Control>(ButtonTemplate.Build, codeContext)
                }
            });
            // 2,000,000 ticks × 100 ns = 200 ms, the same duration as the Border shadow
            // transition.
            var buttonTransitions = new Transitions();
            buttonTransitions.Add(new BrushTransition {
                Property = TemplatedControl.BackgroundProperty,
                Duration = TimeSpan.FromTicks(2000000)
            });
            buttonStyle.Setters.Add(new Setter { Property = Animatable.TransitionsProperty, Value = buttonTransitions });
            codeContext.PopParent();
            rootInstance.Add(buttonStyle);

            // Button:pointerover /template/ ContentPresenter#PART_ContentPresenter
            var pointerOverStyle = new Style { Selector = ContentPresenterOf(":pointerover") };
            // This sets the inheritable text foreground on the presenter, so text inside the
            // content takes it.
            pointerOverStyle.Setters.Add(ResourceSetter(TextBlock.ForegroundProperty, "ThemeWhiteBrush"));
            // This targets the presenter rather than the Button. It replaces the presenter's
            // template-bound background only while the state holds.
            pointerOverStyle.Setters.Add(ResourceSetter(ContentPresenter.BackgroundProperty, "ThemePrimaryDarkBrush"));
            rootInstance.Add(pointerOverStyle);

            // Button:pressed
            var pressedStyle = new Style { Selector = Selectors.Class(Selectors.OfType(null, typeof(Button)), ":pressed") };
            pressedStyle.Setters.Add(new Setter {
                Property = Visual.RenderTransformProperty,
                Value = new TransformConverter().ConvertFrom(null, CultureInfo.InvariantCulture, "none")
            });
            rootInstance.Add(pressedStyle);

            // Button:pressed /template/ ContentPresenter#PART_ContentPresenter
            var pressedPresenterStyle = new Style { Selector = ContentPresenterOf(":pressed") };
            pressedPresenterStyle.Setters.Add(ResourceSetter(TextBlock.ForegroundProperty, "ThemeWhiteBrush"));
            pressedPresenterStyle.Setters.Add(ResourceSetter(ContentPresenter.BackgroundProperty, "ThemePrimaryDarkBrush"));
            rootInstance.Add(pressedPresenterStyle);

            // Button:disabled /template/ ContentPresenter#PART_ContentPresenter
            var disabledStyle = new Style { Selector = ContentPresenterOf(":disabled") };
            // Added after the pointer-over and pressed presenter styles, so its setters come later
            // when several of them match.
            disabledStyle.Setters.Add(ResourceSetter(ContentPresenter.BackgroundProperty, "ThemeWhiteBrush"));
            disabledStyle.Setters.Add(ResourceSetter(TextBlock.ForegroundProperty, "ThemeDisabledBrush"));
            rootInstance.Add(disabledStyle);

            // Button.secondary /template/ ContentPresenter#PART_ContentPresenter
            var secondaryStyle = new Style { Selector = ContentPresenterOf("secondary") };
            secondaryStyle.Setters.Add(ResourceSetter(ContentPresenter.BackgroundProperty, "ThemeBackgroundBrush"));
            secondaryStyle.Setters.Add(ResourceSetter(TextBlock.ForegroundProperty, "ThemeForegroundBrush"));
            rootInstance.Add(secondaryStyle);

            // Button.bold /template/ ContentPresenter#PART_ContentPresenter
            var boldStyle = new Style { Selector = ContentPresenterOf("bold") };
            boldStyle.Setters.Add(new Setter { Property = TextBlock.FontWeightProperty, Value = FontWeight.Bold });
            rootInstance.Add(boldStyle);

            // Border.button
            var borderButtonStyle = new Style { Selector = Selectors.Class(Selectors.OfType(null, typeof(Border)), "button") };
            borderButtonStyle.Setters.Add(ResourceSetter(Border.BoxShadowProperty, "ButtonShadow"));
            borderButtonStyle.Setters.Add(ResourceSetter(Border.CornerRadiusProperty, "BorderRadiusLarge"));
            // Zero padding and border thickness let the inner button fill the shadowed border edge
            // to edge.
            borderButtonStyle.Setters.Add(new Setter { Property = Decorator.PaddingProperty, Value = new Thickness(0.0, 0.0, 0.0, 0.0) });
            borderButtonStyle.Setters.Add(new Setter { Property = Border.BorderThicknessProperty, Value = new Thickness(0.0, 0.0, 0.0, 0.0) });
            var borderTransitions = new Transitions();
            // 200 ms, matching the shadow swap that the pointer-over style below makes.
            borderTransitions.Add(new BoxShadowsTransition {
                Property = Border.BoxShadowProperty,
                Duration = TimeSpan.FromTicks(2000000)
            });
            borderButtonStyle.Setters.Add(new Setter { Property = Animatable.TransitionsProperty, Value = borderTransitions });
            rootInstance.Add(borderButtonStyle);

            // Border.button:pointerover
            var borderHoverStyle = new Style {
                Selector = Selectors.Class(Selectors.Class(Selectors.OfType(null, typeof(Border)), "button"), ":pointerover")
            };
            borderHoverStyle.Setters.Add(ResourceSetter(Border.BoxShadowProperty, "ButtonShadowHover"));
            rootInstance.Add(borderHoverStyle);

            // Border.button Button
            var borderChildStyle = new Style {
                Selector = Selectors.OfType(Selectors.Descendant(Selectors.Class(Selectors.OfType(null, typeof(Border)), "button")), typeof(Button))
            };
            borderChildStyle.Setters.Add(new Setter { Property = Layoutable.HorizontalAlignmentProperty, Value = HorizontalAlignment.Stretch });
            borderChildStyle.Setters.Add(new Setter { Property = ContentControl.HorizontalContentAlignmentProperty, Value = HorizontalAlignment.Center });
            rootInstance.Add(borderChildStyle);

            codeContext.PopParent();
        }

        /// <summary>
        /// Builds a new Styles collection on every call, so callers never share setters or
        /// transitions.
        /// </summary>
        static public Styles CreateButtonStyles(IServiceProvider serviceProvider) {
            var rootInstance = new Styles();
            PopulateButtonStyles(serviceProvider, rootInstance);
            return rootInstance;
        }

        /// <summary>
        /// A dynamic resource reference, so the value follows the current resources at runtime
        /// instead of being fixed when the style is built.
        /// </summary>
        static Setter ResourceSetter(AvaloniaProperty property, string resourceKey) {
            return new Setter { Property = property, Value = new DynamicResourceExtension(resourceKey) };
        }

        /// <summary>
        /// Builds "Button&lt;cls&gt; /template/ ContentPresenter#PART_ContentPresenter". A leading
        /// colon in buttonClass makes it a pseudo-class. The name must match the presenter name in
        /// ButtonTemplate.Build, or none of these styles apply.
        /// </summary>
        static Selector ContentPresenterOf(string buttonClass) {
            return Selectors.Name(
                Selectors.OfType(
                    Selectors.Template(Selectors.Class(Selectors.OfType(null, typeof(Button)), buttonClass)),
                    typeof(ContentPresenter)),
                "PART_ContentPresenter");
        }
    }
}
