using SkiaSharp;
using lorrira.Utils.Graphics;

namespace lorrira.Mosaic.Licensing;

/// <summary>
/// Lizenzabfrage und Kennzeichnung von Ergebnissen der Standardversion.
/// </summary>
public static class LicenseVerify
{
   /// <summary>
   /// Liegt keine Profi-Lizenz vor?
   /// </summary>
   public static bool IsStandardVersion
   => !LicenseManager.IsProfessional;

   /// <summary>
   /// Legt den Demo-Schriftzug über ein Bild.
   /// </summary>
   /// <param name="preview">Zu kennzeichnendes Bild.</param>
   public static void BrandResultPicture( SKBitmap preview )
   {
      // The text size is one seventh of the width, for example 1400 pixels give 200.
      int textSize = preview.Width / 7;
      preview.DrawOverlayText( "D E M O", textSize, SKColors.Red );
   }
}
