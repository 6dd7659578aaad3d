/*
 * Provides XAML markup extensions and converters that turn keys into display text for the current
 * language. Each extension binds to Localization.Current.Language, so any change of language runs
 * the converter again and the UI text updates. LocExtension translates a fixed key through
 * TranslationConverter; LocValueExtension combines a data-bound value with the language in a
 * MultiBinding through LocalizedValueConverter. All bindings are one-way, and every ConvertBack
 * throws.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;
using ZenviVel.Audio;
using ZenviVel.Services;
using System.IO;

namespace ZenviVel.Services;

[MarkupExtensionReturnType(typeof(string))]
public sealed class LocExtension(string key) : MarkupExtension
{
    /// <summary>
    /// XAML needs the parameterless constructor when Key is set as a property; the key then starts
    /// empty.
    /// </summary>
    public LocExtension() : this("") { }
    [ConstructorArgument("key")] public string Key { get; set; } = key;
    /// <summary>
    /// The binding targets Language rather than the key, so it updates on language changes; the key
    /// travels as ConverterParameter.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => new Binding(nameof(Localization.Language))
    {
        Source = Localization.Current,
        Mode = BindingMode.OneWay,
        Converter = TranslationConverter.Instance,
        ConverterParameter = Key
    }.ProvideValue(serviceProvider);
}

public sealed class TranslationConverter : IValueConverter
{
    public static TranslationConverter Instance { get; } = new();
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null or non-string value falls back to "en".
        var language = value as string ?? "en";
        return BidirectionalText.ForDisplay(
            Translator.Text(parameter as string ?? "", language),
            language);
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

public sealed class LanguageLabelConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var language = value as string ?? "en";
        // Shows the culture's own name for its code; a code that is not a known culture is shown
        // as the code itself.
        try { return CultureInfo.GetCultureInfo(language).NativeName; }
        catch (CultureNotFoundException) { return language; }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

[MarkupExtensionReturnType(typeof(object))]
public sealed class LocValueExtension(string path) : MarkupExtension
{
    public LocValueExtension() : this("") { }
    [ConstructorArgument("path")] public string Path { get; set; } = path;
    /// <summary>
    /// When Translate is false, the bound value is shown untranslated, but it is still wrapped for
    /// right-to-left display.
    /// </summary>
    public bool Translate { get; set; } = true;
    public override object ProvideValue(IServiceProvider serviceProvider) => new MultiBinding
    {
        Mode = BindingMode.OneWay,
        Converter = LocalizedValueConverter.Instance,
        ConverterParameter = Translate,
        Bindings =
        {
            new Binding(Path) { Mode = BindingMode.OneWay },
            new Binding(nameof(Localization.Language)) { Source = Localization.Current }
        }
    }.ProvideValue(serviceProvider);
}

public sealed class LocalizedValueConverter : IMultiValueConverter
{
    public static LocalizedValueConverter Instance { get; } = new();

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Missing or non-string inputs fall back to an empty key and "en", since a MultiBinding
        // can pass unset values.
        var key = values.Length > 0 ? values[0] as string ?? "" : "";
        var language = values.Length > 1 ? values[1] as string ?? "en" : "en";
        // The parameter is a boxed bool, so only a Translate value of false skips translation.
        return BidirectionalText.ForDisplay(
            parameter is false ? key : Translator.Text(key, language),
            language);
    }
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
