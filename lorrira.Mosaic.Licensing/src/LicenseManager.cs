using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using lorrira.Mosaic.Defines;
using lorrira.Utils.Localization;
using lorrira.Utils.Logging;

namespace lorrira.Mosaic.Licensing;

/// <summary>
/// Verwaltet das Programm-Lizenzfile: RSA-signierte XML, die auf unterschiedliche Features der
/// Software freischaltet (siehe <see cref="LicenseFeature"/>).
/// </summary>
public static class LicenseManager
{
   /// <summary>
   /// Name der Lizenzdatei.
   /// </summary>
   public const string LicenseFile = "license.lic";

   /// <summary>
   /// Ressourcen-Objekt im Sprachfile.
   /// </summary>
   private const string ObjectName = "Licensing";

   /// <summary>
   /// Öffentlicher RSA-Schlüssel zum Prüfen der Lizenzdatei.
   /// </summary>
   private const string PublicKey = "<RSAKeyValue><Modulus>nq9x5MSDTPjFmJ/z05rVh72GoeJ6MZbwFFtMpmjfoWzz0uQWHxy+0MSdS/4iuxsoL9DLQj/X1f9K8yeIe6wgKRyaudmKmwI4M1pScvO2BogwJ+5MrM+oGQy2P/3OvfIdcCQxIctOy/Z5jtMMDwlE8AddtPtlml0HcEY3Ah11Wws=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

   /// <summary>
   /// Ordnernamen früherer Programmversionen (unter MyDocuments), aus denen eine vorhandene Lizenz übernommen
   /// wird.
   /// </summary>
   private static readonly string[] LegacyAppNames = { "Rapid-Mosaic", "Foto-Mosaik-Edda" };

   /// <summary>
   /// Zugriffssynchronisation.
   /// </summary>
   private static readonly object Sync = new();

   /// <summary>
   /// Geladene Lizenz.
   /// </summary>
   private static LicenseInfo? current;

   /// <summary>
   /// Wurde die Lizenz bereits geladen?
   /// </summary>
   private static bool loaded;

   /// <summary>
   /// Registriert die vom Betriebssystem bereitgestellten Code-Seiten.
   /// Wird für die Codierung (Codepage 1252) bei der Signaturprüfung verwendet.
   /// </summary>
   static LicenseManager()
   => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

   /// <summary>
   /// Wird ausgelöst, nachdem die Lizenz <see cref="Reset"/> wurde.
   /// </summary>
   public static event EventHandler? LicenseChanged;

   /// <summary>
   /// Geladene Lizenz, oder <c>null</c>, wenn keine gültige Lizenz vorliegt.
   /// </summary>
   public static LicenseInfo? Current
   {
      get
      {
         lock( Sync )
         {
            if( !loaded ) {
               // Loading happens once, lazily under the lock; a missing or invalid file caches
               // null until Reset clears the loaded flag, so a later file change is only seen
               // after Reset.
               current = File.Exists( LicenseFileName ) ? Load( LicenseFileName, out _ ) : null;
               loaded = true;
            }

            return current;
         }
      }
   }

   /// <summary>
   /// Liegt eine gültige Lizenz mit dem Profi-Feature vor?
   /// </summary>
   public static bool IsProfessional
   => Current?.HasFeature( LicenseFeature.Professional ) ?? false;

   /// <summary>
   /// Pfad der Lizenzdatei.
   /// </summary>
   public static string LicenseFileName
   => Path.Combine( MosaicDefines.AppDataFolder, LicenseFile );


   /// <summary>
   /// Übernimmt eine vorhandene Lizenz aus früheren Programmversionen (unter Dokumente, z.B. <c>Foto-Mosaik-Edda</c>),
   /// falls am aktuellen Ort noch keine Lizenz vorliegt – die Lizenz wird dabei an diesen Ort kopiert.
   /// </summary>
   public static void AdoptLegacyLicense()
   {
      try
      {
         // sollte aktuell bereits eine Lizenz vorliegen, nichts unternehmen
         if( File.Exists( LicenseFileName ) )
            return;

         string documents = Environment.GetFolderPath( Environment.SpecialFolder.MyDocuments );
         foreach( string legacyApp in LegacyAppNames ) {
            string sourceFile = Path.Combine( documents, legacyApp, LicenseFile );
            // Only a legacy license that loads, passes its signature and unlocks Professional is
            // taken over; invalid files are skipped and the next folder is tried.
            if( !File.Exists( sourceFile ) || Load( sourceFile, out _ )?.HasFeature( LicenseFeature.Professional ) != true )
               continue;

            // If the legacy path resolves to the current license path, no copy is made, but the
            // cache is still reset.
            if( !string.Equals( Path.GetFullPath( sourceFile ), Path.GetFullPath( LicenseFileName ), StringComparison.OrdinalIgnoreCase ) )
            {
               File.Copy( sourceFile, LicenseFileName );
               Logger.Log( LogType.Info, "License", "Lizenz übernommen aus " + sourceFile );
            }

            Reset();
            // The first usable legacy license wins; later folders are not considered.
            break;
         }
      }
      catch( Exception ex )
      {
         // Any IO or copy error is logged and swallowed, so startup continues without a license.
         Logger.Log( ex, LogType.Error, "License", "Lizenz aus älterer Version nicht übernommen" );
      }
   }

   /// <summary>
   /// Importiert eine ausgewählte Lizenzdatei – wird die Datei direkt am aktuellen <see cref="LicenseFileName"/>-Lizenzfile gewählt, erfolgt nur ein Lizenz-reset;
   /// andernfalls wird die aktuelle Datei als <c>license.lic.yyyy-MM-dd_HH-mm-ss</c> gesichert und die gewählte Datei nach <c>license.lic</c> übernommen.
   /// </summary>
   /// <param name="sourceFile">Lizenzdatei.</param>
   /// <param name="errorMessage">Fehlermeldung bei Rückgabewert <c>false</c>.</param>
   /// <returns>Erfolg?</returns>
   public static bool Import( string sourceFile, out string errorMessage )
   {
      LicenseInfo? info = Load( sourceFile, out errorMessage );
      if( info is null )
         return false;

      // A signed license without Professional is refused, so it never replaces an existing file.
      if( !info.HasFeature( LicenseFeature.Professional ) )
      {
         errorMessage = LocalizationService.Instance.GetString( ObjectName, "errorFeatureNotUnlocked" );
         return false;
      }

      try
      {
         string targetFile = LicenseFileName;

         // Import der bereits am aktuellen Lizenzdateiname befindlichen Datei?
         if( string.Equals( Path.GetFullPath( sourceFile ), Path.GetFullPath( targetFile ), StringComparison.OrdinalIgnoreCase ) )
         {
            // Re-importing the file already at the target path only reloads it; a move followed by
            // a copy would fail because the source is gone.
            Reset();
            return true;
         }

         // The old license is kept under a timestamped name, for example
         // license.lic.2030-01-05_14-03-09; two imports in the same second collide and throw.
         if( File.Exists( targetFile ) )
            File.Move( targetFile, targetFile + string.Format( CultureInfo.InvariantCulture, ".{0:yyyy-MM-dd_HH-mm-ss}", DateTime.Now ) );

         // Copy without overwrite relies on the target having just been moved away.
         File.Copy( sourceFile, targetFile );
      }
      catch( Exception ex )
      {
         errorMessage = LocalizationService.Instance.GetString( ObjectName, "errorLicenseException" ) + $"\n([{ex.GetType().FullName}] {ex.Message})";
         Logger.Log( ex, LogType.Error, "License", errorMessage );
         return false;
      }

      Reset();
      return true;
   }

   /// <summary>
   /// Lizenzinhalt – er wird in eine temporäre Datei geschrieben, mit <see cref="Import(string, out string)"/> geladen
   /// und danach wieder gelöscht. Die übergebene <b>errorMessage</b> enthält im Fehlerfall die Fehlermeldung.
   /// </summary>
   /// <param name="content">Inhalt des Lizenzfiles.</param>
   /// <param name="errorMessage">Fehlermeldung bei Rückgabewert <c>false</c>.</param>
   public static bool ImportContent( string? content, out string errorMessage )
   {
      // Each call gets a unique temp name, so parallel imports do not overwrite each other's
      // content; the finally removes it even when Import fails or throws.
      _ = Directory.CreateDirectory( MosaicDefines.CacheFolder );
      string tempFile = Path.Combine( MosaicDefines.CacheFolder, LicenseFile + "." + Guid.NewGuid().ToString("N") + ".tmp" );
      try
      {
         File.WriteAllText( tempFile, content, Encoding.UTF8 );
         return Import( tempFile, out errorMessage );
      }
      finally {
         if( File.Exists( tempFile ) )
            File.Delete( tempFile );
      }
   }

   /// <summary>
   /// Lädt eine Lizenzdatei.
   /// </summary>
   /// <param name="fileName">Name der Lizenzdatei.</param>
   /// <param name="errorMessage">Fehlermeldung beim Rückgabewert <c>null</c>.</param>
   /// <returns>Lizenz oder <c>null</c> bei Fehler; im Fehlerfall wird der erklärende Text in <paramref name="errorMessage"/> gespeichert.</returns>
   public static LicenseInfo? Load( string fileName, out string errorMessage )
   {
      if( !File.Exists( fileName ) ) {
         errorMessage = LocalizationService.Instance.GetString( ObjectName, "errorLicenseNotExist", fileName );
         return null;
      }

      try{
         // A null XmlResolver keeps external entities and DTD references from being fetched while
         // loading.
         XmlDocument document = new() { XmlResolver = null };
         document.Load( fileName );

         // Prüfsumme der Lizenzdatei prüfen
         if( !VerifySignature( document ) ) {
            errorMessage = LocalizationService.Instance.GetString( ObjectName, "errorLicenseNotValid" );
            Logger.Log( LogType.Error, "License", $"{errorMessage} ({fileName})" );
            return null;
         }

         // Daten aus dem Lizenzfile holen
         LicenseInfo info = new();
         // Unknown elements are ignored; missing elements leave the defaults, so a file without
         // UnlockedFeatures unlocks nothing.
         foreach( XmlNode node in document.DocumentElement!.ChildNodes ) {
            switch( node.Name )
            {
               case "Name": info.Name = node.InnerText; break;
               case "Email": info.Email = node.InnerText; break;
               // The feature mask is a decimal integer; for example 3 means Standard plus
               // Professional.
               case "UnlockedFeatures": info.UnlockedFeatures = (LicenseFeature)int.Parse( node.InnerText, CultureInfo.InvariantCulture ); break;
               case "Expires": info.Expires = bool.Parse( node.InnerText ); break;
               // The date must match dd.MM.yyyy exactly, for example 31.12.2030; other formats
               // throw and are reported as an exception.
               case "ExpireDate": info.ExpireDate = DateTime.ParseExact( node.InnerText, "dd.MM.yyyy", CultureInfo.InvariantCulture ); break;
            }
         }

         // ist die Lizenz abgelaufen?
         if( info.Expires && info.ExpireDate < DateTime.Now ){
            errorMessage = LocalizationService.Instance.GetString( ObjectName, "errorLicenseExpired" );
            Logger.Log( LogType.Error, "License", $"{errorMessage} ({fileName})" );
            return null;
         }

         errorMessage = string.Empty;
         return info;
      }
      catch( Exception ex ){
         errorMessage = LocalizationService.Instance.GetString( ObjectName, "errorLicenseException" ) + $"\n([{ex.GetType().FullName}] {ex.Message})";
         Logger.Log( ex, LogType.Error, "License", errorMessage );
         return null;
      }
   }

   /// <summary>
   /// Die <see cref="Current"/>-Lizenz wird gelöscht.
   /// </summary>
   public static void Reset()
   {
      lock( Sync ){
         loaded = false;
         current = null;
      }

      // The event is raised outside the lock so handlers can read Current without deadlocking.
      LicenseChanged?.Invoke( null, EventArgs.Empty );
   }

   /// <summary>
   /// Prüft die Signatur des XML-Dokuments mit dem öffentlichen <c>PublicKey</c> (XML-Format).
   /// </summary>
   /// <param name="doc">Lizenzdokument.</param>
   /// <returns>Signatur gültig?</returns>
   private static bool VerifySignature( XmlDocument doc )
   {
      // Exactly one Signature element is required; zero or several make the document invalid
      // rather than picking one.
      XmlNodeList signatureNodes = doc.GetElementsByTagName( "Signature" );
      if( signatureNodes.Count != 1 )
         // nicht genau eine Signatur enthalten
         return false;

      // XmlDeclaration-Knoten entfernen
      if( doc.FirstChild!.NodeType == XmlNodeType.XmlDeclaration )
         _ = doc.RemoveChild( doc.FirstChild );

      // Signatur aus dem XML entfernen, um nur den signierten Teil zu erhalten
      XmlNode signatureNode = signatureNodes[ 0 ]!;
      // RemoveChild on the document element only works if Signature is a direct child of the root;
      // a nested Signature throws, and Load turns that into the exception message.
      _ = doc.DocumentElement!.RemoveChild( signatureNode );

      // DocumentType-Knoten entfernen
      if( doc.FirstChild!.NodeType == XmlNodeType.DocumentType )
         _ = doc.RemoveChild( doc.FirstChild );

      // signierte Daten in Codepage 1252
      byte[] data = Encoding.GetEncoding( 1252 ).GetBytes( doc.InnerXml );

      // Signatur prüfen
      using( RSA rsa = RSA.Create() ){
         rsa.FromXmlString( PublicKey );
         // The signature text is Base64, checked with SHA1 and PKCS#1 v1.5 padding; a Base64 error
         // throws and ends up in the catch of Load.
         return rsa.VerifyData( data, Convert.FromBase64String( signatureNode.InnerText ), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1 );
      }
   }
}
