using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using SolviTra.Core.Infrastructure.Localization;

// Views may also write {Localization Key} without a prefix.
[assembly: global::Avalonia.Metadata.XmlnsDefinition("https://github.com/avaloniaui", "SolviTra.Avalonia.Infrastructure.Localization")]

namespace SolviTra.Avalonia.Infrastructure.Localization;

/// <summary>
/// {loc:Localization Key} gives the text of Key in the current language (the key itself when it
/// has none); {loc:Localization {Binding Path}} gives a binding whose values are translated the
/// same way. Texts come from LocalizationHelper.CurrentLocalizationService.
/// </summary>
public class LocalizationExtension : MarkupExtension
{
    public LocalizationExtension(string key)
    {
        Key = key;
    }

    public LocalizationExtension(IBinding binding)
    {
        Binding = binding;
    }

    public string? Key { get; }

    public IBinding? Binding { get; }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        if (Binding is BindingBase binding)
        {
            binding.Converter = TranslateConverter.Instance;
            return binding;
        }
        return Translate(Key);
    }

    public static string Translate(string? key)
        => string.IsNullOrEmpty(key) ? "" : LocalizationHelper.CurrentLocalizationService?[key] ?? key;

    private class TranslateConverter : IValueConverter
    {
        public static readonly TranslateConverter Instance = new();

        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => Translate(value?.ToString());

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
