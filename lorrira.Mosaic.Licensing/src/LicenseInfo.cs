namespace lorrira.Mosaic.Licensing;

/// <summary>
/// Information zur geladenen Lizenz.
/// </summary>
/// <remarks>
/// UnlockedFeatures kann mit der <see cref="LicenseFeature"/>-Bitmaske abgeglichen werden.
/// </remarks>
public sealed class LicenseInfo
{
   /// <summary>
   /// Name, für den die Lizenz erstellt wurde.
   /// </summary>
   public string Name { get; set; } = string.Empty;

   /// <summary>
   /// E-Mail-Adresse des Lizenz-Inhabers.
   /// </summary>
   public string Email { get; set; } = string.Empty;

   /// <summary>
   /// Bitmaske der freigeschalteten Features, siehe <see cref="LicenseFeature"/> und <see cref="HasFeature"/>.
   /// </summary>
   public LicenseFeature UnlockedFeatures { get; set; }

   /// <summary>
   /// die Lizenz gilt nur bis <see cref="ExpireDate"/>?
   /// </summary>
   public bool Expires { get; set; }

   /// <summary>
   /// Datum, an dem die Lizenz abläuft – erst wenn <see cref="Expires"/> <c>true</c> ist.
   /// </summary>
   public DateTime ExpireDate { get; set; }

   /// <summary>
   /// Ist das Feature freigeschaltet?
   /// </summary>
   /// <param name="feature">Zu prüfendes Feature.</param>
   /// <returns><c>true</c>, wenn alle Bits des Features gesetzt sind.</returns>
   public bool HasFeature( LicenseFeature feature )
   => (UnlockedFeatures & feature) == feature;
}
