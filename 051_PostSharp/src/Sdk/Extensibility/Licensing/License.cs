/*
 * Represents a license as a fixed header plus a set of tagged fields, and converts it to and from
 * a text key of the form "<id>-<Base32 body>". The body holds Version, LicenseId, LicenseType and
 * Product, then each stored field as a one-byte tag and a payload encoded by a LicenseField
 * subclass, then the End tag. Properties read and write the field set through GetFieldValue and
 * SetFieldValue, where assigning null removes the field. Signing and verification run over the
 * same body without the Signature field or the End tag, so SignatureKeyId has to be stored before
 * the signature is computed, as Sign does. Deserialize cleans the text, parses the header and
 * body, and returns null on any failure.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Globalization;
using System.Collections.Generic;

namespace PostSharp.Sdk.Extensibility.Licensing
{
  [Serializable, IgnoreWarning( "BK008" )]
  public partial class License
  {
    #region Enums

    /// <summary>
    /// Each value is the one-byte tag written before a field's payload. The private constructor
    /// maps each tag to its payload type, so adding a field needs a case there and a matching
    /// SetFieldValue type in its property. Values with no case there, such as 0x06, are not read as
    /// fields.
    /// </summary>
    enum LicenseFieldIndex : byte
    {
      Features = 0x01,
      ValidFrom = 0x02,
      ValidTo = 0x03,
      Licensee = 0x04,
      Namespace = 0x05,

      PublicKeyToken = 0x08,

      UserNumber = 0x09,

      Signature = 0x0a,

      SignatureKeyId = 0x0b,

      LicenseeHash = 0x0c,

      /// <summary>
      /// The number of days after product expiration
      /// before deactivating the software.
      /// </summary>
      GraceDays = 0x0F,

      /// <summary>
      /// GetGracePercentOrDefault falls back to 30 when this field is absent.
      /// </summary>
      GracePercent = 0x10,

      /// <summary>
      /// The number of simultaneous devices per user.
      /// </summary>
      DevicesPerUser = 0x11,

      /// <summary>
      /// Always last.
      /// </summary>
      End = 255
    }

    #endregion


    #region Fields

    /// <summary>
    /// Holds one field's boxed value. Fields are packed back to back with no overall length, so
    /// Read must consume exactly the bytes that Write produced, or every later tag is misread.
    /// </summary>
    [Serializable]
    private abstract class LicenseField
    {
      public object Value { get; set; }

      public abstract void Write( BinaryWriter writer );
      public abstract void Read( BinaryReader reader );

      public override string ToString()
      {
        return this.Value != null ? this.Value.ToString() : "null";
      }

      /// <summary>
      /// The copy is shallow: the boxed Value reference is shared, so a byte-array value is the
      /// same array instance in both copies.
      /// </summary>
      public LicenseField Clone()
      {
        return (LicenseField)this.MemberwiseClone();
      }

    }

    [Serializable]
    private sealed class LicenseFieldByte : LicenseField
    {
      public override void Write( BinaryWriter writer )
      {
        writer.Write( (byte)this.Value );
      }

      public override void Read( BinaryReader reader )
      {
        this.Value = reader.ReadByte();
      }
    }

    [Serializable]
    private sealed class LicenseFieldInt16 : LicenseField
    {
      public override void Write( BinaryWriter writer )
      {
        writer.Write( (Int16)this.Value );
      }

      public override void Read( BinaryReader reader )
      {
        this.Value = reader.ReadInt16();
      }
    }

    private class LicenseFieldInt32 : LicenseField
    {
      public override void Write( BinaryWriter writer )
      {
        writer.Write( (Int32)this.Value );
      }

      public override void Read( BinaryReader reader )
      {
        this.Value = reader.ReadInt32();
      }
    }


    [Serializable]
    private sealed class LicenseFieldInt64 : LicenseField
    {
      public override void Write( BinaryWriter writer )
      {
        writer.Write( (Int64)this.Value );
      }

      public override void Read( BinaryReader reader )
      {
        this.Value = reader.ReadInt64();
      }
    }

    [Serializable]
    private class LicenseFieldDate : LicenseField
    {
      private static readonly DateTime referenceDate = new DateTime(2010,1,1);
      public override void Write( BinaryWriter writer )
      {
        TimeSpan diff = (DateTime)this.Value - referenceDate;
        writer.Write( (UInt16)diff.TotalDays );
      }

      public override void Read( BinaryReader reader )
      {
        UInt16 days = reader.ReadUInt16();
        this.Value = referenceDate.AddDays( days );
      }
    }

    [Serializable]
    private class LicenseFieldDateTime : LicenseField
    {
      public override void Write( BinaryWriter writer )
      {
        DateTime utcValue = ((DateTime)this.Value).ToUniversalTime();
        writer.Write( utcValue.ToBinary() );
      }

      public override void Read( BinaryReader reader )
      {
        Int64 raw = reader.ReadInt64();
        this.Value = DateTime.FromBinary( raw ).ToLocalTime();
      }
    }

    [Serializable]
    private sealed class LicenseFieldString : LicenseField
    {
      public override void Write( BinaryWriter writer )
      {
        // Normalize uses form C, so equivalent Unicode sequences produce the same bytes and
        // therefore the same signed buffer. The 255 limit applies to the UTF-8 byte count, which
        // has to fit in the one-byte length prefix.
        byte[] bytes = Encoding.UTF8.GetBytes( ((string)this.Value).Normalize() );
        if ( bytes.Length > 255 )
          throw new InvalidOperationException( "Cannot have strings of more than 255 characters." );

        writer.Write( (byte)bytes.Length );
        writer.Write( bytes );
      }

      public override void Read( BinaryReader reader )
      {
        // The length prefix byte is read first, then that many bytes are read as UTF-8.
        byte[] bytes = reader.ReadBytes( reader.ReadByte() );
        this.Value = Encoding.UTF8.GetString( bytes );
      }
    }

    [Serializable]
    private sealed class LicenseFieldBytes : LicenseField
    {
      public override void Write( BinaryWriter writer )
      {
        byte[] bytes = (byte[])this.Value;
        // The same one-byte length prefix limits the buffer to 255 bytes.
        if ( bytes.Length > 255 )
          throw new InvalidOperationException( "Cannot have buffers of more than 255 bytes." );

        writer.Write( (byte)bytes.Length );
        writer.Write( bytes );
      }

      public override void Read( BinaryReader reader )
      {
        this.Value = reader.ReadBytes( reader.ReadByte() );
      }

      public override string ToString()
      {
        return this.Value != null ? Sdk.Utilities.HexHelper.FormatBytes( (byte[])this.Value ) : "null";
      }
    }

    [Serializable]
    private sealed class LicenseFieldGuid : LicenseField
    {
      public override void Write( BinaryWriter writer )
      {
        Guid guid = (Guid)this.Value;
        writer.Write( guid.ToByteArray() );
      }

      public override void Read( BinaryReader reader )
      {
        // A GUID payload is a fixed 16 bytes with no length prefix.
        this.Value = new Guid( reader.ReadBytes( 16 ) );
      }

      public override string ToString()
      {
        return this.Value != null ? this.Value.ToString() : "null";
      }
    }

    [Serializable]
    private sealed class LicenseFieldVoid : LicenseField
    {
      public override void Write( BinaryWriter writer )
      {

      }

      public override void Read( BinaryReader reader )
      {

      }
    }

    /// <summary>
    /// SortedDictionary keeps fields in ascending tag order, so Write emits identical bytes for
    /// identical content whatever order the properties were set in. The signature check relies on
    /// this.
    /// </summary>
    private SortedDictionary<LicenseFieldIndex, LicenseField> fields = new SortedDictionary<LicenseFieldIndex, LicenseField>();

    #endregion

    public License()
    {
      // A new license gets CurrentVersion; a deserialized one keeps the version stored in its
      // body.
      this.Version = CurrentVersion;
    }

    const byte CurrentVersion = 2;

    /// <summary>
    /// Reads the body in the same order that Write emits it. headerLicenseId is the number parsed
    /// from the text before the hyphen, and it is 0 for a key prefixed by a GUID.
    /// </summary>
    private License( int headerLicenseId, Guid? licenseGuid, BinaryReader reader )
    {
      this.LicenseGuid = licenseGuid;
      this.Version= reader.ReadByte();
      this.LicenseId = reader.ReadInt32();

      // A mismatch throws, and Deserialize turns that into a null result.
      if ( this.LicenseId != headerLicenseId )
        throw new InvalidLicenseException( string.Format( "The license id in the body ({0}) does not match the header.", LicenseId ) );

      this.LicenseType = (LicenseType)reader.ReadByte();
      this.Product = (LicensedProduct)reader.ReadByte();

      // Loops until the End tag. If the buffer ends first, ReadByte throws, which Deserialize also
      // turns into null.
      while ( true )
      {
        LicenseFieldIndex fieldIndex = (LicenseFieldIndex)reader.ReadByte();
        if ( fieldIndex == LicenseFieldIndex.End )
          break;

        LicenseField field;

        switch ( fieldIndex )
        {
          case LicenseFieldIndex.SignatureKeyId:
          case LicenseFieldIndex.GraceDays:
          case LicenseFieldIndex.GracePercent:
          case LicenseFieldIndex.DevicesPerUser:
            field = new LicenseFieldByte();
            break;

          case LicenseFieldIndex.Licensee:
          case LicenseFieldIndex.Namespace:
            field = new LicenseFieldString();
            break;

          case LicenseFieldIndex.UserNumber:
            field = new LicenseFieldInt16();
            break;

          case LicenseFieldIndex.PublicKeyToken:
          case LicenseFieldIndex.Signature:
            field = new LicenseFieldBytes();
            break;

        case LicenseFieldIndex.ValidFrom:
        case LicenseFieldIndex.ValidTo:
          field = new LicenseFieldDate();
          break;
       
       case LicenseFieldIndex.Features:
          case LicenseFieldIndex.LicenseeHash:
            field = new LicenseFieldInt64();
            break;

          // An unknown tag is skipped without reading any payload, so the next byte is taken as
          // the next tag.
          default:
            continue;
        }

        field.Read( reader );
        // Add throws on a repeated tag, so a body that carries the same tag twice fails to load.
        this.fields.Add( fieldIndex, field );
      }
    }

    public byte Version { get; set; }

    public LicenseType LicenseType { get; set; }

    public LicensedProduct Product { get; set; }

    public License Clone()
    {
      // MemberwiseClone alone would share the dictionary. A fresh dictionary of cloned fields lets
      // the copy's fields change without touching the original, though byte-array values remain
      // shared.
      License clone = (License)this.MemberwiseClone();
      clone.fields = new SortedDictionary<LicenseFieldIndex, LicenseField>();
      foreach ( var field in this.fields )
        clone.fields.Add( field.Key, field.Value.Clone() );

      return clone;
    }

    public bool IsLicenseServerElligible()
    {
      // Returns true only for Commercial, Evaluation, Corporate and Open licenses.
      switch ( this.LicenseType )
      {
        case LicenseType.Commercial:
        case LicenseType.Evaluation:
        case LicenseType.Corporate:
        case LicenseType.Open:
          return true;

        default:
          return false;
      }
    }

    /// <summary>
    /// Produces the bytes that are signed and verified: the body written with includeAll false,
    /// which omits the Signature field and the End tag.
    /// </summary>
    private byte[] GetSignedBuffer()
    {
      MemoryStream stream = new MemoryStream();
      using ( BinaryWriter writer = new BinaryWriter( stream ) )
      {
        this.Write( writer, false );
      }

      return stream.ToArray();
    }

    public void Sign( byte signatureKeyId, string privateKey )
    {
      // The key id is stored first so that it is part of the signed bytes. The old Signature is
      // excluded from the buffer, so signing again does not depend on the previous signature.
      this.SignatureKeyId = signatureKeyId;
      this.Signature = CryptoUtilities.Sign( this.GetSignedBuffer(), privateKey );
    }

    public bool VerifySignature( DSA publicKey )
    {
      // Community and Anonymous licenses pass without any key or signature, before publicKey is
      // checked for null.
      if ( !RequiresSignature() )
        return true;

      if ( publicKey == null )
        throw new ArgumentNullException( "publicKey" );

      byte[] signature = this.Signature;
      if ( signature == null )
        return false;

      return Licensing.CryptoUtilities.VerifySignature( this.GetSignedBuffer(), publicKey, signature );
    }

    internal bool RequiresSignature()
    {
      switch ( this.LicenseType )
      {
        case LicenseType.Community:
        case LicenseType.Anonymous:
          return false;

        default:
          return true;
      }
    }

    public bool VerifySignature()
    {
      if ( !RequiresSignature() )
        return true;

      // A missing key id selects key 0. If no public key is found for the id, the method returns
      // false.
      DSA publicKey = Licensing.CryptoUtilities.GetPublicKey( this.SignatureKeyId.GetValueOrDefault() );

      if ( publicKey == null )
        return false;

      return VerifySignature( publicKey );
    }

    /// <summary>
    /// Gets or sets the license identifier.
    /// </summary>
    public int LicenseId { get; set; }

    /// <summary>
    /// Writes the full body including Signature, then the End tag. The prefix is the Base32 form of
    /// LicenseGuid when set, otherwise the decimal LicenseId. For example, LicenseId 42 with no
    /// GUID gives "42-" followed by the Base32 body.
    /// </summary>
    public string Serialize()
    {
      MemoryStream stream = new MemoryStream();
      using ( BinaryWriter writer = new BinaryWriter( stream ) )
      {
        this.Write( writer, true );
        writer.Write( (byte)LicenseFieldIndex.End );
      }



      return (this.LicenseGuid != null ? Base32.ToBase32String(this.LicenseGuid.Value.ToByteArray(), 0) : LicenseId.ToString( CultureInfo.InvariantCulture )) + "-" + Base32.ToBase32String( stream.ToArray(), 0 );
    }

    /// <summary>
    /// Keeps only letters, digits and hyphens, so a pasted key with spaces, line breaks or other
    /// punctuation still parses. char.IsLetterOrDigit also accepts non-ASCII letters and digits.
    /// </summary>
    public static string CleanLicenseString( string s )
    {
      if ( s == null )
        return null;

      StringBuilder cleanString = new StringBuilder( s.Length );
      foreach ( char c in s )
      {
        if ( char.IsLetterOrDigit( c ) || c=='-' )
          cleanString.Append( c );
      }

      return cleanString.ToString(); 
    }

    public static License Deserialize( string s )
    {
      if ( s == null )
        return null;

      s = CleanLicenseString( s );

      Guid? licenseGuid = null;
      int separatorIndex;

      try
      {
        // Only the first hyphen separates the id from the body. A key with no hyphen yields null.
        separatorIndex = s.IndexOf( '-' );
        if ( separatorIndex < 0 )
          return null;

        string licenseIdString = s.Substring( 0, separatorIndex );

        int licenseId;

        // A failed TryParse leaves licenseId at 0, and the prefix is then decoded as a GUID. Such
        // a key therefore has to carry LicenseId 0 in its body to pass the constructor's check.
        if ( !int.TryParse( licenseIdString, NumberStyles.Integer, CultureInfo.InvariantCulture, out licenseId ) )
          licenseGuid = new Guid(Base32.FromBase32String(licenseIdString));

        var buffer = Base32.FromBase32String( s.Substring( separatorIndex + 1 ) );

        var stream = new MemoryStream( buffer );

        using ( BinaryReader reader = new BinaryReader( stream ) )
        {
          License license = new License( licenseId, licenseGuid, reader );
          
          return license;
        }
      }
      catch ( Exception )
      {
        // Any exception from Base32 decoding, the Guid constructor or reading the body yields null
        // instead of propagating.
        return null;
      }
    }

    private void Write( BinaryWriter writer, bool includeAll )
    {
      writer.Write( this.Version );
      writer.Write( this.LicenseId );
      writer.Write( (byte)this.LicenseType );
      writer.Write( (byte)this.Product );

      foreach ( var field in this.fields )
      {
        // The Signature field is left out when includeAll is false, which produces the signed
        // buffer.
        if ( field.Key == LicenseFieldIndex.Signature && !includeAll )
          continue;

        writer.Write( (byte)field.Key );
        field.Value.Write( writer );
      }
    }

    private object GetFieldValue( LicenseFieldIndex index )
    {
      LicenseField field;
      return this.fields.TryGetValue( index, out field ) ? field.Value : null;
    }

    /// <summary>
    /// T fixes how the value will be written. It has to match the type the constructor chooses for
    /// the same tag, or the bytes are read back with a different layout.
    /// </summary>
    private void SetFieldValue<T>( LicenseFieldIndex index, object value )
      where T : LicenseField, new()
    {
      if ( value == null )
      {
        this.fields.Remove( index );
      }
      else
      {
        // Replaces any existing field with a new one rather than updating it in place.
        this.fields[index] = new T() { Value = value };
      }
    }

    public LicensedFeatures? Features
    {
      get
      {
        // The flags are stored as a 64-bit integer field.
        long? featureValue = (long?)this.GetFieldValue( LicenseFieldIndex.Features );
        return featureValue.HasValue ? (LicensedFeatures)featureValue.GetValueOrDefault() : (LicensedFeatures?)null;
      }
      set
      {
        this.SetFieldValue<LicenseFieldInt64>( LicenseFieldIndex.Features, value.HasValue ? (long)value.GetValueOrDefault() : (long?)null );
      }
    }

    public Guid? LicenseGuid { get; set; }

    /// <summary>
    /// The explicit Features field, when present, is expanded: Hosting adds Sdk. If any
    /// ProfessionalAspectFeatures bit is set, a HappyMonday license gets the whole group and other
    /// types get four specific flags. For example, Features = Hosting returns Hosting | Sdk.
    /// Without the field, a default is chosen by LicenseType.
    /// </summary>
    public LicensedFeatures LicensedFeatures
    {
      get
      {
        LicensedFeatures? oldFeatures = this.Features;
        if ( oldFeatures != null )
        {
          LicensedFeatures features = this.Features.Value;
         
          if ( (features & LicensedFeatures.Hosting) != 0 )
            features |= LicensedFeatures.Sdk;

          if ( (features & LicensedFeatures.ProfessionalAspectFeatures) != 0)
          {
            if (LicenseType == LicenseType.HappyMonday)
            {
              features |= LicensedFeatures.ProfessionalAspectFeatures;
            }
            else
            {
              features |= LicensedFeatures.MulticastInheritance | LicensedFeatures.EventLevelAspects | LicensedFeatures.CompositeAspects | LicensedFeatures.AdaptiveCodeGeneration;
            }
          }
          return features;
          
        }
        else
        {
          switch ( this.LicenseType )
          {
            case LicenseType.Commercial:
            case LicenseType.Site:
            case LicenseType.Global:
            case LicenseType.Personal:
            case LicenseType.Academic:
            case LicenseType.Corporate:
            case LicenseType.Open:
              return LicensedFeatures.All;

            case LicenseType.HappyMonday:
              return (LicensedFeatures)0xFFFFFFFFFFFFFFDFul;

            case LicenseType.Community:
              return LicensedFeatures.BasicFeatures;
            case LicenseType.Evaluation:
              return LicensedFeatures.All;

            default:
              return LicensedFeatures.None;
          }
        }
      }
    }

    public short? UserNumber
    {
      get
      {
        // An absent field gives null. A present field unboxes to the type its payload class read.
        return (short?)this.GetFieldValue( LicenseFieldIndex.UserNumber );
      }
      set
      {
        SetFieldValue<LicenseFieldInt16>( LicenseFieldIndex.UserNumber, value );
      }
    }

    public DateTime? ValidFrom
    {
      get
      {
        return (DateTime?)this.GetFieldValue( LicenseFieldIndex.ValidFrom );
      }
      set
      {
        SetFieldValue<LicenseFieldDate>( LicenseFieldIndex.ValidFrom, value );
      }
    }

    public DateTime? ValidTo
    {
      get
      {
        return (DateTime?)this.GetFieldValue( LicenseFieldIndex.ValidTo );
      }
      set
      {
        SetFieldValue<LicenseFieldDate>( LicenseFieldIndex.ValidTo, value );
      }
    }

    public string Licensee
    {
      get
      {
        return (string)this.GetFieldValue( LicenseFieldIndex.Licensee );
      }
      set
      {
        SetFieldValue<LicenseFieldString>( LicenseFieldIndex.Licensee, value );
      }
    }

    public int LicenseeHash
    {
      get
      {
        return (int)this.GetFieldValue( LicenseFieldIndex.LicenseeHash );
      }
      set
      {
        SetFieldValue<LicenseFieldInt32>( LicenseFieldIndex.LicenseeHash, value );
      }
    }

    public string Namespace
    {
      get
      {
        return (string)this.GetFieldValue( LicenseFieldIndex.Namespace );
      }
      set
      {
        SetFieldValue<LicenseFieldString>( LicenseFieldIndex.Namespace, value );
      }
    }

    public byte[] PublicKeyToken
    {
      get
      {
        return (byte[])this.GetFieldValue( LicenseFieldIndex.PublicKeyToken );
      }
      set
      {
        SetFieldValue<LicenseFieldBytes>( LicenseFieldIndex.PublicKeyToken, value );
      }
    }

    public byte[] Signature
    {
      get
      {
        return (byte[])this.GetFieldValue( LicenseFieldIndex.Signature );
      }
      set
      {
        SetFieldValue<LicenseFieldBytes>( LicenseFieldIndex.Signature, value );
      }
    }

    /// <summary>
    /// The setter is private, so only Sign assigns the key id.
    /// </summary>
    public byte? SignatureKeyId
    {
      get
      {
        return (byte?)this.GetFieldValue( LicenseFieldIndex.SignatureKeyId );
      }
      private set
      {
        SetFieldValue<LicenseFieldByte>( LicenseFieldIndex.SignatureKeyId, value );
      }
    }

    public byte? GraceDays
    {
      get
      {
        return (byte?)this.GetFieldValue( LicenseFieldIndex.GraceDays );
      }
      set
      {
        SetFieldValue<LicenseFieldByte>( LicenseFieldIndex.GraceDays, value );
      }
    }


    /// <summary>
    /// An explicit value wins, even 0. Otherwise Corporate licenses get 90 days and every other
    /// type gets 7.
    /// </summary>
    public int GetGraceDaysOrDefault()
    {
      byte? value = this.GraceDays;
      if ( value != null )
        return value.GetValueOrDefault();
      else
        switch ( this.LicenseType )
        {
          case LicenseType.Corporate:
            return 90;

          default:
            return 7;
        }
    }

    public byte? GracePercent
    {
      get
      {
        return (byte?)this.GetFieldValue( LicenseFieldIndex.GracePercent );
      }
      set
      {
        SetFieldValue<LicenseFieldByte>( LicenseFieldIndex.GracePercent, value );
      }
    }

    public int GetGracePercentOrDefault()
    {
      // Falls back to 30 when the field is absent.
      return GracePercent.GetValueOrDefault( (byte)30 );
    }

    public byte? DevicesPerUser
    {
      get
      {
        return (byte?)this.GetFieldValue( LicenseFieldIndex.DevicesPerUser );
      }
      set
      {
        SetFieldValue<LicenseFieldByte>( LicenseFieldIndex.DevicesPerUser, value );
      }
    }

    public int GetDevicesPerUserOrDefault()
    {
      // Falls back to 2 when the field is absent.
      return DevicesPerUser.GetValueOrDefault( (byte)2 );
    }

    /// <summary>
    /// Lists the header values, then each field in tag order using the field's own ToString, so
    /// byte arrays appear in hex.
    /// </summary>
    public override string ToString()
    {
      StringBuilder builder = new StringBuilder();
      builder.AppendFormat( "Version={0}, LicenseId={1}, LicenseType={2}, Product={3}", this.Version, this.LicenseId, this.LicenseType, this.Product );
      foreach ( var field in fields )
      {
        builder.AppendFormat( ", {0}={1}", field.Key, field.Value );
      }

      return builder.ToString();
    }
  }
}
