/*
 * Looks up UI strings in the embedded Strings resource for the current UI culture and lets WPF
 * bindings refresh when the language changes. SetLanguage switches the culture and raises a change
 * for the indexer. Every binding LocExtension builds targets that indexer on the singleton, so its
 * text is read again. Loc.S gives code the same lookup.
 */
using System.ComponentModel;
using System.Globalization;
using System.Resources;
using System.Windows.Data;
using System.Windows.Markup;

namespace CaptureStudio.Localization;

public sealed class LocalizationService : INotifyPropertyChanged
{
    public static LocalizationService Instance { get; } = new();

    private readonly ResourceManager _resources = new("CaptureStudio.Resources.Strings", typeof(LocalizationService).Assembly);

    public event PropertyChangedEventHandler? PropertyChanged;

    private LocalizationService()
    {
    }

    /// <summary>
    /// When no resource matches, the key itself is returned, so a missing entry shows its key and
    /// never null.
    /// </summary>
    public string this[string key] => _resources.GetString(key, CultureInfo.CurrentUICulture) ?? key;

    public void SetLanguage(string cultureCode)
    {
        var culture = CultureInfo.GetCultureInfo(string.IsNullOrWhiteSpace(cultureCode) ? "de" : cultureCode);
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;

        // "Item[]" is the property name WPF uses for indexer changes, so all index-path bindings
        // refresh at once.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }

    public static string DetectInitialLanguage()
    {
        string two = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        return two is "de" or "en" ? two : "de";
    }
}

public static class Loc
{
    public static string S(string key) => LocalizationService.Instance[key];
}

[MarkupExtensionReturnType(typeof(object))]
public sealed class LocExtension : MarkupExtension
{
    public string Key { get; set; }

    public LocExtension()
    {
        Key = string.Empty;
    }

    public LocExtension(string key)
    {
        Key = key;
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        var binding = new Binding($"[{Key}]")
        {
            Source = LocalizationService.Instance,
            Mode = BindingMode.OneWay
        };
        return binding.ProvideValue(serviceProvider);
    }
}
