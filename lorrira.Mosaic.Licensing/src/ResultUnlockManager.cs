using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using lorrira.Mosaic.Defines;
using lorrira.Utils.Logging;

namespace lorrira.Mosaic.Licensing;

/// <summary>
/// Prüft die Freischaltung eines Ergebnisbildes per ECDSA-Signatur.
/// </summary>
public static class ResultUnlockManager
{
   /// <summary>
   /// Eine Ergebnis-ID darf nur 64 Zeichen einer Hexadezimalzahl enthalten.
   /// </summary>
   private static readonly Regex ResultIdPattern = new( "^[0-9a-f]{64}$", RegexOptions.Compiled );

   /// <summary>
   /// Öffentlicher Schlüssel (SubjectPublicKeyInfo, Base64 kodiert).
   /// </summary>
   public const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEOY2yX3ktw47Yxiqahx1WcRtwGzCsSyTmAyXoAPA6EI98Zpt2QoKdEt86tJVeaGWAxW0NHqKd9XlBDx5P+3IlVw==";


   /// <summary>
   /// Unterverzeichnis für Freischaltungsdateien unter <see cref="MosaicDefines.AppDataFolder"/>.
   /// </summary>
   private const string UnlockFolderName = "unlocks";

   /// <summary>
   /// Hinweis, ob der öffentliche Schlüssel konfiguriert ist; ohne Schlüssel ist keine Prüfung möglich.
   /// </summary>
   public static bool IsAvailable => PublicKey.Length > 0;

   /// <summary>
   /// Ordner für Freischaltungsdateien (<c>&lt;ResultId&gt;.lic</c>).
   /// </summary>
   private static string UnlockFolder => Path.Combine( MosaicDefines.AppDataFolder, UnlockFolderName );

   /// <summary>
   /// Prüft, ob ein Ergebnis freigeschaltet ist.
   /// </summary>
   /// <param name="resultId">Ergebnis-ID (SHA256-Hex).</param>
   /// <returns><c>true</c>, wenn eine gültige Freischaltung vorliegt.</returns>
   public static bool IsUnlocked( string? resultId )
   {
      // The pattern check comes before the ID is used in a path, so only 64 lowercase hex
      // characters can reach the file system.
      if( IsAvailable == false || string.IsNullOrEmpty( resultId ) || ResultIdPattern.IsMatch( resultId ) == false )
         return false;

      string file = Path.Combine( UnlockFolder, resultId + ".lic" );
      if( File.Exists( file ) == false )
         return false;

      try {
         // A valid signature is not enough; the signed ID must equal the requested one, so a file
         // renamed to another ID is rejected.
         return Verify( File.ReadAllText( file ), PublicKey ) == resultId;
      }
      catch( Exception ex ) {
         Logger.Log( ex, LogType.Error, "License", "Freischaltung nicht lesbar: " + file );
         return false;
      }
   }

   /// <summary>
   /// Prüft, ob übergebener Inhalt eine Freischaltungsdatei ist (Inhalt statt Dateiname maßgeblich).
   /// </summary>
   /// <param name="content">Inhalt der Datei.</param>
   /// <returns><c>true</c>, wenn der Inhalt ein <c>ResultUnlock</c>-Element enthält.</returns>
   public static bool IsUnlockContent( string? content ) =>
      string.IsNullOrEmpty( content ) == false && content.Contains( "<ResultUnlock>", StringComparison.Ordinal );

   /// <summary>
   /// Übernimmt eine Freischaltung in den Programm-Datenpfad.
   /// </summary>
   /// <param name="content">Inhalt der Freischaltung.</param>
   /// <returns>Ergebnis-ID bei Erfolg, <c>null</c> bei Fehlschlag.</returns>
   public static string? Import( string content )
   {
      if( IsAvailable == false )
         return null;

      try
      {
         // Verification runs before anything is written, and the file name comes from the signed
         // ID, not from the caller.
         string? resultId = Verify( content, PublicKey );
         if( resultId is null )
            return null;

         _ = Directory.CreateDirectory( UnlockFolder );
         // An existing unlock for the same ID is overwritten.
         File.WriteAllText( Path.Combine( UnlockFolder, resultId + ".lic" ), content );
         return resultId;
      }
      catch( Exception ex ) {
         Logger.Log( ex, LogType.Error, "License", "Freischaltung nicht gültig oder nicht speicherbar" );
         return null;
      }
   }

   /// <summary>
   /// Liest eine Freischaltungs-XML und prüft die Signatur; liefert bei gültiger Signatur die Ergebnis-ID, sonst <c>null</c>.
   /// </summary>
   /// <param name="content">Inhalt der Freischaltung.</param>
   /// <param name="publicKey">Öffentlicher Schlüssel.</param>
   /// <returns>Ergebnis-ID bei Erfolg.</returns>
   public static string? Verify( string content, string publicKey )
   {
      XmlDocument doc = new() { XmlResolver = null };
      // Malformed XML throws here; callers catch it and treat it as not unlocked.
      doc.LoadXml( content );

      // The indexer returns the first child element with that name; each field must be present,
      // but an empty text still counts as present.
      string? resultId = doc.DocumentElement?[ "ResultId" ]?.InnerText;
      string? email = doc.DocumentElement?[ "Email" ]?.InnerText;
      string? date = doc.DocumentElement?[ "Date" ]?.InnerText;
      string? signature = doc.DocumentElement?[ "Signature" ]?.InnerText;
      if( doc.DocumentElement?.Name != "ResultUnlock" || resultId is null || email is null || date is null || signature is null || ResultIdPattern.IsMatch( resultId ) == false )
         return null;

      // Signed bytes are ID, email and date in UTF-8, joined by a single newline, in this order;
      // any change to the order or the separator invalidates every existing unlock.
      byte[] content2 = Encoding.UTF8.GetBytes( resultId + "\n" + email + "\n" + date );
      using( ECDsa ecDsa = ECDsa.Create() ) {
         ecDsa.ImportSubjectPublicKeyInfo( Convert.FromBase64String( publicKey ), out _ );
         // The signature is expected as a DER sequence, Base64-encoded, over a SHA-256 digest.
         return ecDsa.VerifyData( content2, Convert.FromBase64String( signature ), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence ) ? resultId : null;
      }
   }
}

/// <summary>
/// Ein Bit-Flag für jedes Feature, das eine Lizenz freischalten kann.
/// </summary>
/// <remarks>
/// Mit <see cref="LicenseManager.IsProfessional"/> kann geprüft werden, ob das Feature <b>Professional</b> freigeschaltet ist.
/// </remarks>
[Flags] public enum LicenseFeature
{
   /// <summary>
   /// Standard
   /// </summary>
   Standard = 0x1,

   /// <summary>
   /// Profi
   /// </summary>
   Professional = 0x2,

   /// <summary>
   /// Kommandozeilenversion
   /// </summary>
   CommandLineSuite = 0x4
}
