/*
 * Gives the CultureInfo for the active UI language. It turns "gr" back into "el" and uses the
 * invariant culture for tags that .NET does not know.
 */
using System.Globalization;
using lorrira.Utils.Localization;

namespace lorrira.Mosaic.UI.AvaloniaApp;

public static class UiCulture
{
  public static CultureInfo Current
  {
    get
    {
      string lang = LocalizationService.Instance.ActiveLanguage;
      try
      {
        return CultureInfo.GetCultureInfo(lang == "gr" ? "el" : lang);
      }
      catch (CultureNotFoundException)
      {
        return CultureInfo.InvariantCulture;
      }
    }
  }
}
