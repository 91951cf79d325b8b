/*
 * Builds a Styles object whose Resources dictionary holds design tokens: two theme-specific
 * dictionaries and eleven values that do not depend on the theme. PopulateColors does all the work
 * on an instance the caller supplies. It creates a XAML context and builds a Light and a Dark
 * dictionary with twenty lazily created entries each. It then adds corner radii and spacing
 * numbers to the outer dictionary and assigns that dictionary to the Styles last. BuildColors
 * creates a new Styles and hands it to PopulateColors, and every deferred entry receives the same
 * context.
 */
#pragma warning disable 1591

#pragma warning disable 9113

namespace CompiledAvaloniaXaml {
    using System;
    using System.ComponentModel;
    
    
    /// <summary>
    /// Colors
    /// </summary>
    [global::System.ComponentModel.EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public partial class AvaloniaResources {
        
        /// <summary>
        /// Populate method for Colors.
        /// </summary>
        public static unsafe void PopulateColors(global::System.IServiceProvider provider, global::Avalonia.Styling.Styles rootInstance) {
            // Creates the context shared by the whole population pass from the caller's service
            // provider, a one-element array of extra objects, and the resource URI of the source
            // markup. Every AddDeferred call below passes this same context to its factory, so it
            // must exist before any entry is registered.
            XamlIlContext.Context<Avalonia.Styling.Styles> __context = new XamlIlContext.Context<Avalonia.Styling.Styles>(provider, new global::System.Object[] {
                        ((global::System.Object)eo.Singleton),
                    }, @"avares://fennefen-gui/Styles/Colors.axaml");
            // Records the caller's instance as the root, so anything resolving through the
            // context, including deferred entries built later, sees the object being populated
            // rather than some other instance.
            __context.RootObject = rootInstance;
            // The intermediate root is set to the same instance, because the Styles being filled
            // is itself the top object in this pass.
            __context.IntermediateRoot = rootInstance;
            global::Avalonia.Styling.Styles __root = rootInstance;
            // Both aliases point at rootInstance; this one is the target of the Resources
            // assignment near the end of the method.
            global::Avalonia.Styling.Styles __parentStyles2142953542 = __root;
            // Outer dictionary that receives the two theme dictionaries and the eleven radius and
            // spacing entries. It becomes the Styles' Resources only after everything is added.
            Avalonia.Controls.ResourceDictionary obj3389791104 = new Avalonia.Controls.ResourceDictionary();
            if (obj3389791104 is Avalonia.Controls.ResourceDictionary __dict3389791104) {
                // Reserves room for eleven direct entries: four RadiusXx corner radii plus seven
                // SpaceN numbers. Count is 0 on a new dictionary, so the requested capacity is
                // exactly 0 + 11 = 11.
                __dict3389791104.EnsureCapacity((__dict3389791104.Count + 11));
            }
            global::Avalonia.Controls.ResourceDictionary __parentResources2812052548 = obj3389791104;
            // ThemeDictionaries maps a ThemeVariant to the dictionary used when that variant is
            // active. The Light and Dark palettes go here rather than under plain keys of the
            // outer dictionary.
            global::System.Collections.Generic.IDictionary<Avalonia.Styling.ThemeVariant, Avalonia.Controls.IThemeVariantProvider> outerInitializer0 = ((Avalonia.Controls.ResourceDictionary)__parentResources2812052548).ThemeDictionaries;
            global::Avalonia.Styling.ThemeVariant variantInitializerKey0 = global::Avalonia.Styling.ThemeVariant.Light;
            // Holds the Light palette, which is filled completely before it is attached by the Add
            // call further down.
            Avalonia.Controls.ResourceDictionary obj2728124606 = new Avalonia.Controls.ResourceDictionary();
            if (obj2728124606 is Avalonia.Controls.ResourceDictionary __dict2728124606) {
                // Capacity 20 matches the twenty AddDeferred calls that follow: four Surface keys,
                // two Border keys, four Text keys, five Accent keys and five Status keys.
                __dict2728124606.EnsureCapacity((__dict2728124606.Count + 20));
            }
            ((Avalonia.Controls.IThemeVariantProvider)obj2728124606).Key = global::Avalonia.Styling.ThemeVariant.Light;
            // Each AddDeferred call below registers a key with a factory instead of a value. The
            // factory pairs a function pointer to XamlClosure_1.Build_1 through Build_20 with the
            // shared context, and the value is produced when the key is first looked up, not
            // during PopulateColors.
            global::Avalonia.Controls.ResourceDictionary __parentResources3374160421 = obj2728124606;
            ((Avalonia.Controls.ResourceDictionary)__parentResources3374160421).AddDeferred("Surface", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_1), __context));
            ((Avalonia.Controls.ResourceDictionary)__parentResources3374160421).AddDeferred("SurfaceAlt", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_2), __context));
            ((Avalonia.Controls.ResourceDictionary)__parentResources3374160421).AddDeferred("SurfaceHover", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_3), __context));
            ((Avalonia.Controls.ResourceDictionary)__parentResources3374160421).AddDeferred("SurfacePressed", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_4), __context));
            ((Avalonia.Controls.ResourceDictionary)__parentResources3374160421).AddDeferred("BorderSubtle", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_5), __context));
            ((Avalonia.Controls.ResourceDictionary)__parentResources3374160421).AddDeferred("BorderStrong", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_6), __context));
            ((Avalonia.Controls.ResourceDictionary)__parentResources3374160421).AddDeferred("TextPrimary", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_7), __context));
            ((Avalonia.Controls.ResourceDictionary)__parentResources3374160421).AddDeferred("TextSecondary", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_8), __context));
            ((Avalonia.Controls.ResourceDictionary)__parentResources3374160421).AddDeferred("TextMuted", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_9), __context));
            ((Avalonia.Controls.ResourceDictionary)__parentResources3374160421).AddDeferred("TextOnAccent", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_10), __context));
            ((Avalonia.Controls.ResourceDictionary)__parentResources3374160421).AddDeferred("Accent", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_11), __context));
            ((Avalonia.Controls.ResourceDictionary)__parentResources3374160421).AddDeferred("AccentHover", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_12), __context));
            ((Avalonia.Controls.ResourceDictionary)__parentResources3374160421).AddDeferred("AccentPressed", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_13), __context));
            ((Avalonia.Controls.ResourceDictionary)__parentResources3374160421).AddDeferred("AccentSubtle", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_14), __context));
            ((Avalonia.Controls.ResourceDictionary)__parentResources3374160421).AddDeferred("AccentSubtleHover", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_15), __context));
            ((Avalonia.Controls.ResourceDictionary)__parentResources3374160421).AddDeferred("StatusSuccess", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_16), __context));
            ((Avalonia.Controls.ResourceDictionary)__parentResources3374160421).AddDeferred("StatusWarning", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_17), __context));
            ((Avalonia.Controls.ResourceDictionary)__parentResources3374160421).AddDeferred("StatusDanger", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_18), __context));
            ((Avalonia.Controls.ResourceDictionary)__parentResources3374160421).AddDeferred("StatusDangerSubtle", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_19), __context));
            ((Avalonia.Controls.ResourceDictionary)__parentResources3374160421).AddDeferred("StatusNeutral", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_20), __context));
            // Registers the Light dictionary under ThemeVariant.Light, the same variant written to
            // its Key earlier. Under the IDictionary contract, a second Add with the Light key
            // would throw, so each variant can appear only once.
            outerInitializer0.Add(variantInitializerKey0, ((Avalonia.Controls.IThemeVariantProvider)obj2728124606));
            // Reads the same ThemeDictionaries collection again; it already holds the Light entry,
            // so after the next Add it holds two entries.
            global::System.Collections.Generic.IDictionary<Avalonia.Styling.ThemeVariant, Avalonia.Controls.IThemeVariantProvider> outerInitializer2 = ((Avalonia.Controls.ResourceDictionary)__parentResources2812052548).ThemeDictionaries;
            // The Dark palette repeats the Light key names exactly, so a lookup of a key such as
            // Surface resolves to whichever dictionary matches the active variant.
            global::Avalonia.Styling.ThemeVariant variantInitializerKey2 = global::Avalonia.Styling.ThemeVariant.Dark;
            Avalonia.Controls.ResourceDictionary obj1298094029 = new Avalonia.Controls.ResourceDictionary();
            if (obj1298094029 is Avalonia.Controls.ResourceDictionary __dict1298094029) {
                // Again 20, one slot for each deferred key registered below.
                __dict1298094029.EnsureCapacity((__dict1298094029.Count + 20));
            }
            ((Avalonia.Controls.IThemeVariantProvider)obj1298094029).Key = global::Avalonia.Styling.ThemeVariant.Dark;
            // These factories use Build_21 through Build_40, each offset by 20 from the Light
            // entry with the same key. For example, Surface uses Build_1 in Light and Build_21 in
            // Dark, and StatusNeutral uses Build_20 and Build_40.
            global::Avalonia.Controls.ResourceDictionary __parentResources3629955290 = obj1298094029;
            ((Avalonia.Controls.ResourceDictionary)__parentResources3629955290).AddDeferred("Surface", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_21), __context));
            ((Avalonia.Controls.ResourceDictionary)__parentResources3629955290).AddDeferred("SurfaceAlt", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_22), __context));
            ((Avalonia.Controls.ResourceDictionary)__parentResources3629955290).AddDeferred("SurfaceHover", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_23), __context));
            ((Avalonia.Controls.ResourceDictionary)__parentResources3629955290).AddDeferred("SurfacePressed", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_24), __context));
            ((Avalonia.Controls.ResourceDictionary)__parentResources3629955290).AddDeferred("BorderSubtle", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_25), __context));
            ((Avalonia.Controls.ResourceDictionary)__parentResources3629955290).AddDeferred("BorderStrong", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_26), __context));
            ((Avalonia.Controls.ResourceDictionary)__parentResources3629955290).AddDeferred("TextPrimary", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_27), __context));
            ((Avalonia.Controls.ResourceDictionary)__parentResources3629955290).AddDeferred("TextSecondary", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_28), __context));
            ((Avalonia.Controls.ResourceDictionary)__parentResources3629955290).AddDeferred("TextMuted", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_29), __context));
            ((Avalonia.Controls.ResourceDictionary)__parentResources3629955290).AddDeferred("TextOnAccent", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_30), __context));
            ((Avalonia.Controls.ResourceDictionary)__parentResources3629955290).AddDeferred("Accent", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_31), __context));
            ((Avalonia.Controls.ResourceDictionary)__parentResources3629955290).AddDeferred("AccentHover", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_32), __context));
            ((Avalonia.Controls.ResourceDictionary)__parentResources3629955290).AddDeferred("AccentPressed", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_33), __context));
            ((Avalonia.Controls.ResourceDictionary)__parentResources3629955290).AddDeferred("AccentSubtle", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_34), __context));
            ((Avalonia.Controls.ResourceDictionary)__parentResources3629955290).AddDeferred("AccentSubtleHover", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_35), __context));
            ((Avalonia.Controls.ResourceDictionary)__parentResources3629955290).AddDeferred("StatusSuccess", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_36), __context));
            ((Avalonia.Controls.ResourceDictionary)__parentResources3629955290).AddDeferred("StatusWarning", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_37), __context));
            ((Avalonia.Controls.ResourceDictionary)__parentResources3629955290).AddDeferred("StatusDanger", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_38), __context));
            ((Avalonia.Controls.ResourceDictionary)__parentResources3629955290).AddDeferred("StatusDangerSubtle", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_39), __context));
            ((Avalonia.Controls.ResourceDictionary)__parentResources3629955290).AddDeferred("StatusNeutral", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_40), __context));
            // Attaches the Dark dictionary under ThemeVariant.Dark, which leaves ThemeDictionaries
            // with exactly the Light and Dark entries.
            outerInitializer2.Add(variantInitializerKey2, ((Avalonia.Controls.IThemeVariantProvider)obj1298094029));
            // The remaining entries are plain values added directly to the outer dictionary, so
            // they are the same under both theme variants. Each CornerRadius uses one value for
            // all four corners: RadiusSm rounds every corner by 4, RadiusMd by 6, RadiusLg by 10
            // and RadiusXl by 14.
            obj3389791104.Add("RadiusSm", new Avalonia.CornerRadius(4D, 4D, 4D, 4D));
            obj3389791104.Add("RadiusMd", new Avalonia.CornerRadius(6D, 6D, 6D, 6D));
            obj3389791104.Add("RadiusLg", new Avalonia.CornerRadius(10D, 10D, 10D, 10D));
            obj3389791104.Add("RadiusXl", new Avalonia.CornerRadius(14D, 14D, 14D, 14D));
            // Spacing values are doubles on a 4-unit grid where SpaceN equals 4 × N. For example,
            // Space1 is 4, Space3 is 3 × 4 = 12 and Space6 is 24.
            obj3389791104.Add("Space1", 4D);
            obj3389791104.Add("Space2", 8D);
            obj3389791104.Add("Space3", 12D);
            obj3389791104.Add("Space4", 16D);
            obj3389791104.Add("Space5", 20D);
            obj3389791104.Add("Space6", 24D);
            // There is no Space7; the step after Space6 is Space8 = 8 × 4 = 32, so a lookup of
            // Space7 finds nothing in this dictionary.
            obj3389791104.Add("Space8", 32D);
            // Assigns the finished dictionary, with both theme dictionaries and all eleven values,
            // as the Styles' resources. Because this is an assignment, populating the same
            // instance twice replaces the earlier dictionary rather than merging into it.
            __parentStyles2142953542.Resources = __parentResources2812052548;
            // Attaches the context's name scope only when the root is a StyledElement. For any
            // other root type the scope is not attached, but it is still completed on the next
            // step.
            if (((global::System.Object)__root) is Avalonia.StyledElement __nameScopeRoot) {
                Avalonia.Controls.NameScope.SetNameScope(__nameScopeRoot, __context.AvaloniaNameScope);
            }
            // Marks the name scope complete as the last step, after all resources are in place;
            // nothing in this method registers names in it.
            __context.AvaloniaNameScope.Complete();
        }
        
        /// <summary>
        /// Build method for Colors.
        /// </summary>
        public static global::Avalonia.Styling.Styles BuildColors(global::System.IServiceProvider provider) {
            // Entry point for callers that don't already have an instance. A new, empty Styles is
            // created here, so the returned object owns its own resource dictionaries.
            Avalonia.Styling.Styles rootInstance = new Avalonia.Styling.Styles();
            // All population happens in PopulateColors; the provider is passed through unchanged
            // and becomes part of the context created there.
            PopulateColors(provider, rootInstance);
            // The returned Styles already has its Resources set. Its deferred entries are not
            // created yet and are built on their first lookup.
            return rootInstance;
        }
    }
}
