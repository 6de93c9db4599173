/*
 * Wraps a codec certificate record and exposes its fields as properties. Constructors load the
 * record from a file path, from raw bytes, or from a store chosen by CertStoreTypes plus a subject
 * or encoded bytes and an optional configuration string. The public constructors that take
 * arguments, and every property accessor, call the record inside a try block that rethrows
 * ErrorCodeException as CloudMailException. Incoming arrays from those constructors and from the
 * EncodedB and StoreB setters are cloned first. Encoded and EncodedB share the certificate bytes,
 * and Store and StoreB share the key bytes.
 */
namespace nsoftware.CloudMail {
	using System;
	using System.ComponentModel;
	
	/// <summary>
	/// The serializer and converter are named by assembly-qualified strings, so they resolve at
	/// design time only if that design assembly can be loaded. The Editor attribute points the
	/// property grid at CertificateTypeEditor.
	/// </summary>
	[System.ComponentModel.Design.Serialization.DesignerSerializer("nsoftware.CloudMail.ObjectInstanceSerializer, nsoftware.CloudMail.Design, Version=20.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.ComponentModel.Design.Serialization.CodeDomSerializer, System.Design, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
	[TypeConverterAttribute("nsoftware.CloudMail.ObjectInstanceConverter, nsoftware.CloudMail.Design, Version=20.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf")]
	[Editor(typeof(CertificateTypeEditor), typeof(System.Drawing.Design.UITypeEditor))]
	public class Certificate : ICloneable, IDisposable, Asn1Codec.IDescriptiveProps {
		/// <summary>
		/// Set by each constructor and cleared by Dispose. Members use it without a null check, so
		/// property access after Dispose throws NullReferenceException.
		/// </summary>
		private Asn1Codec.CertificateRecord obj = null;
		public Certificate() {
			obj = new Asn1Codec.CertificateRecord();
		}
		public Certificate(String certificateFile) {
			try {
				obj = new Asn1Codec.CertificateRecord(certificateFile);
			}
			catch(Asn1Codec.ErrorCodeException e) {
				throw new CloudMailException(e);
			}
		}
		/// <summary>
		/// The array is cloned before the record sees it, so later edits to the caller's array do
		/// not reach the record. A null array is passed on as null rather than rejected here.
		/// </summary>
		public Certificate(byte[] certificateData) {
			try {
				obj = new Asn1Codec.CertificateRecord(certificateData != null ? (byte[])certificateData.Clone() : null);
			}
			catch(Asn1Codec.ErrorCodeException e) {
				throw new CloudMailException(e);
			}
		}
		/// <summary>
		/// The store type reaches the record as its underlying int value; the configurationString
		/// overload adds one argument to the same record constructor.
		/// </summary>
		public Certificate(CertStoreTypes certStoreType, String store, String storePassword, String subject) {
			try {
				obj = new Asn1Codec.CertificateRecord((int)certStoreType, store, storePassword, subject);
			}
			catch(Asn1Codec.ErrorCodeException e) {
				throw new CloudMailException(e);
			}
		}
		public Certificate(CertStoreTypes certStoreType, String store, String storePassword, String subject, String configurationString) {
			try {
				obj = new Asn1Codec.CertificateRecord((int)certStoreType, store, storePassword, subject, configurationString);
			}
			catch(Asn1Codec.ErrorCodeException e) {
				throw new CloudMailException(e);
			}
		}
		public Certificate(CertStoreTypes certStoreType, String store, String storePassword, byte[] encoded) {
			try {
				obj = new Asn1Codec.CertificateRecord((int)certStoreType, store, storePassword, encoded != null ? (byte[])encoded.Clone() : null);
			}
			catch(Asn1Codec.ErrorCodeException e) {
				throw new CloudMailException(e);
			}
		}
		public Certificate(CertStoreTypes certStoreType, byte[] storeBlob, String storePassword, String subject) {
			try {
				obj = new Asn1Codec.CertificateRecord((int)certStoreType, storeBlob != null ? (byte[])storeBlob.Clone() : null, storePassword, subject);
			}
			catch(Asn1Codec.ErrorCodeException e) {
				throw new CloudMailException(e);
			}
		}
		public Certificate(CertStoreTypes certStoreType, byte[] storeBlob, String storePassword, String subject, String configurationString) {
			try {
				obj = new Asn1Codec.CertificateRecord((int)certStoreType, storeBlob != null ? (byte[])storeBlob.Clone() : null, storePassword, subject, configurationString);
			}
			catch(Asn1Codec.ErrorCodeException e) {
				throw new CloudMailException(e);
			}
		}
		/// <summary>
		/// Both arrays are cloned independently, and either may be null without affecting the
		/// other.
		/// </summary>
		public Certificate(CertStoreTypes certStoreType, byte[] storeBlob, String storePassword, byte[] encoded) {
			try {
				obj = new Asn1Codec.CertificateRecord((int)certStoreType, storeBlob != null ? (byte[])storeBlob.Clone() : null, storePassword, encoded != null ? (byte[])encoded.Clone() : null);
			}
			catch(Asn1Codec.ErrorCodeException e) {
				throw new CloudMailException(e);
			}
		}
		/// <summary>
		/// Adopts an existing record without wrapping it in a copy. Unwrap returns that same
		/// reference, so changes made through either side are shared.
		/// </summary>
		internal Certificate(Asn1Codec.CertificateRecord obj) {
			this.obj = obj;
		}
		internal Asn1Codec.CertificateRecord Unwrap() {
			return obj;
		}
		[DefaultValue("")]
		public String EffectiveDate {
			get {
				try {
					return obj.GetNotBefore();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
		}
		/// <summary>
		/// The getter returns whatever array the record gives back, while the setter clones its
		/// input first.
		/// </summary>
		public byte[] EncodedB {
			get {
				try {
					return obj.GetCertificateData();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
			set {
				try {
					obj.SetCertificateBytes(value != null ? (byte[])value.Clone() : null);
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
		}
		/// <summary>
		/// Converts between the certificate bytes and a string with EncodingConverter, passing
		/// obj.O() as the second argument in both directions. Writing here replaces what EncodedB
		/// returns.
		/// </summary>
		public String Encoded {
			get {
				try {
					return Asn1Codec.EncodingConverter.GetString(obj.GetCertificateData(), obj.O());
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
			set {
				try {
					obj.SetCertificateBytes(Asn1Codec.EncodingConverter.GetBytes(value, obj.O()));
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
		}
		/// <summary>
		/// Passes the caller's array, offset and length straight to SetKeyRange without the clone
		/// that the EncodedB setter makes.
		/// </summary>
		public void SetEncoded(byte[] encoded, int offset, int length) {
			try {
				obj.SetKeyRange(encoded, offset, length);
			}
			catch(Asn1Codec.ErrorCodeException e) {
				throw new CloudMailException(e);
			}
		}
		[DefaultValue("")]
		public String ExpirationDate {
			get {
				try {
					return obj.GetNotAfter();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
		}
		[DefaultValue("")]
		public String ExtendedKeyUsage {
			get {
				try {
					return obj.GetExtendedKeyUsage();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
			set {
				try {
					obj.SetExtendedKeyUsage(value);
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
		}
		[DefaultValue("")]
		public String Fingerprint {
			get {
				try {
					return obj.GetMd5Fingerprint();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
		}
		[DefaultValue("")]
		public String Issuer {
			get {
				try {
					return obj.GetDisplayName();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
		}
		[DefaultValue("")]
		public String PrivateKey {
			get {
				try {
					return obj.GetSubjectSimpleName();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
		}
		/// <summary>
		/// The DefaultValue of false lets the designer treat false as the unchanged state and skip
		/// serializing it.
		/// </summary>
		[DefaultValue(false)]
		public bool PrivateKeyAvailable {
			get {
				try {
					return obj.HasPrivateKey();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
		}
		[DefaultValue("")]
		public String PrivateKeyContainer {
			get {
				try {
					return obj.GetProviderName();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
		}
		[DefaultValue("")]
		public String PublicKey {
			get {
				try {
					return obj.GetIssuerSimpleName();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
		}
		[DefaultValue("")]
		public String PublicKeyAlgorithm {
			get {
				try {
					return obj.GetKeyAlgorithmName();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
			// The setter calls the record's SetThumbprint, which is a different method from the
			// GetKeyAlgorithmName that the getter uses.
			set {
				try {
					obj.SetThumbprint(value);
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
		}
		[DefaultValue(0)]
		public int PublicKeyLength {
			get {
				try {
					return obj.GetVersion();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
		}
		[DefaultValue("")]
		public String SerialNumber {
			get {
				try {
					return obj.GetSerialNumber();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
		}
		[DefaultValue("")]
		public String SignatureAlgorithm {
			get {
				try {
					return obj.GetSignatureAlgorithm();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
		}
		/// <summary>
		/// Reads and writes the same key bytes as Store. The setter clones, and the getter returns
		/// the record's array as given.
		/// </summary>
		public byte[] StoreB {
			get {
				try {
					return obj.GetKeyBytes();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
			set {
				try {
					obj.SetKeyBytes(value != null ? (byte[])value.Clone() : null);
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
		}
		/// <summary>
		/// Text form of the key bytes, converted through EncodingConverter with obj.O(). Setting
		/// Store replaces what StoreB returns.
		/// </summary>
		public String Store {
			get {
				try {
					return Asn1Codec.EncodingConverter.GetString(obj.GetKeyBytes(), obj.O());
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
			set {
				try {
					obj.SetKeyBytes(Asn1Codec.EncodingConverter.GetBytes(value, obj.O()));
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
		}
		/// <summary>
		/// Writes a byte range through SetStoreNameRange, not the SetKeyBytes used by Store and
		/// StoreB, and passes the caller's array without cloning it.
		/// </summary>
		public void SetStore(byte[] store, int offset, int length) {
			try {
				obj.SetStoreNameRange(store, offset, length);
			}
			catch(Asn1Codec.ErrorCodeException e) {
				throw new CloudMailException(e);
			}
		}
		[DefaultValue("")]
		public String StorePassword {
			get {
				try {
					return obj.GetStorePassword();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
			set {
				try {
					obj.SetStorePassword(value);
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
		}
		/// <summary>
		/// Values go to the record as int and come back by cast. An int with no matching
		/// CertStoreTypes member still casts without error, so callers may receive an undefined
		/// enum value.
		/// </summary>
		[DefaultValue(CertStoreTypes.cstUser)]
		public CertStoreTypes StoreType {
			get {
				try {
					return (CertStoreTypes)obj.GetStoreType();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
			set {
				try {
					obj.SetStoreType((int)value);
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
		}
		[DefaultValue("")]
		public String Subject {
			get {
				try {
					return obj.GetName();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
			set {
				try {
					obj.SetSubjectName(value);
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
		}
		[DefaultValue("")]
		public String SubjectAltNames {
			get {
				try {
					return obj.GetKeyUsageList();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
		}
		[DefaultValue("")]
		public String ThumbprintMD5 {
			get {
				try {
					return obj.GetSignatureHash();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
		}
		[DefaultValue("")]
		public String ThumbprintSHA1 {
			get {
				try {
					return obj.GetHashAlgorithmName();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
		}
		[DefaultValue("")]
		public String ThumbprintSHA256 {
			get {
				try {
					return obj.GetAuthorityInfo();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
		}
		[DefaultValue("")]
		public String Usage {
			get {
				try {
					return obj.GetKeyUsageText();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
			set {
				try {
					obj.SetKeyUsageText(value);
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
		}
		/// <summary>
		/// Raw int flags pass through with no checking in this class, and 0 is the designer
		/// default.
		/// </summary>
		[DefaultValue(0)]
		public int UsageFlags {
			get {
				try {
					return obj.GetKeyUsageFlags();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
			set {
				try {
					obj.SetKeyUsageFlags(value);
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
		}
		[DefaultValue("")]
		public String Version {
			get {
				try {
					return obj.GetSubjectKeyText();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
		}
		/// <summary>
		/// A second call finds obj null and only reassigns null. After the first call, properties
		/// and Clone throw NullReferenceException, while GetDescriptiveProps returns an empty array
		/// and GetShouldSerialize returns false, because the is-checks fail on null.
		/// </summary>
		public void Dispose() {
			if (!(obj == null || obj == null)) {
				((System.IDisposable)obj).Dispose();
			}
			obj = null;
		}
		/// <summary>
		/// Wraps the record's own Clone result in a new Certificate through the internal
		/// constructor.
		/// </summary>
		public object Clone() {
			return new Certificate((Asn1Codec.CertificateRecord)obj.Clone());
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		public String[] GetDescriptiveProps() {
			// Returns an empty array when the record does not implement the interface, and
			// GetShouldSerialize returns false in that case.
			if (obj is Asn1Codec.IDescriptiveProps) {
				return ((Asn1Codec.IDescriptiveProps)obj).GetDescriptiveProps();
			}
			return new String[]{};
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool GetShouldSerialize() {
			if (obj is Asn1Codec.IDescriptiveProps) {
				return ((Asn1Codec.IDescriptiveProps)obj).GetShouldSerialize();
			}
			return false;
		}
	}
}
