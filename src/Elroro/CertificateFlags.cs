using System;
using System.Security;

namespace CYRIBEX.Crypto.Elroro
{
	#region VCryptLib functions flags

	/// <summary>
	/// Формат сертификата (ASN с подписью + доп. поля)
	/// </summary>
	public static class FieldFlags
	{
		// битовые флаги из certs.h
		internal const int FIELD_NO = 0x00000; //отсутствуют поля сертификата
		/// <summary>
		/// The field bits can be ORed together to request several certificate fields at once.
		/// </summary>
		internal const int FIELD_SERIAL = 0x00001; //поле серийного номера
		internal const int FIELD_ISSUER = 0x00002; //поле имя издателя сертификата
		internal const int FIELD_SUBJECT = 0x00004; //поле владельца
		internal const int FIELD_ISSUERUID = 0x00008; //поле уникального идентификатора издателя сертификата
		internal const int FIELD_SUBJECTUID = 0x00010; //поле уник. идентыификатора владельца
		internal const int FIELD_NOTBEFORE = 0x00020; //поле notBefore: дата начала действия сертификата
		internal const int FIELD_NOTAFTER = 0x00040; //поле notAfter: дата окончания действия сертификата
		internal const int FIELD_KEYUSAGE = 0x00080; //поле keyUsage: использованеи ключа
		internal const int FIELD_ISSUERALTNAME = 0x00100; //поле issuerAltName
		internal const int FIELD_SUBJECTALTNAME = 0x00200; //поле subjectAltName
		internal const int FIELD_EXTKEYUSAGE = 0x00400; //поле extendedKeyUsage
		internal const int FIELD_POLICY = 0x00800; //поле certificatePolicies
		internal const int FIELD_EXTENSIONS = 0x01000; //поле extensions: остальное расширения, необрабатываемые системой
		internal const int FIELD_NOTBEFOREPRIVATE = 0x02000; //поле privateKeyPeriod.notBefore: приватный ключ датчика случайных чисел
		internal const int FIELD_NOTAFTERPRIVATE = 0x04000; //поле privateKeyPeriod.notAfter

		///<summary>
		/// Только для RSAexp:
		/// не читать, в поле Extensions записывается ключ открытый экспоненты
		///</summary>
		internal const int FIELD_KEYID = 0x08000;

		/// <summary>
		/// CERTHASH and ALGORITHM are read-only; writing them is ignored by the toolkit.
		/// </summary>
		internal const int FIELD_CERTENCODED = 0x10000; //закодированные данные сертификата
		internal const int FIELD_CERTHASH = 0x20000; //хэш сертификата (только для чтения, запись игнорируется)
		internal const int FIELD_ALGORITHM = 0x40000; //алгоритм подписи (только для чтения, запись игнорируется)

		/// <summary>
		/// 0x7FFFF sets every bit from FIELD_SERIAL through FIELD_ALGORITHM, nineteen bits in all.
		/// </summary>
		internal const int FIELD_ALL = 0x7FFFF; //любые поля

		// для списков отзыва сертификатов <см. определения в sscontext.cs>
		internal const int FIELD_CRL_ISSUER = 0x01; // издатель CRL
		/// <summary>
		/// The CRL field bits reuse the low values of the certificate bits, so a mask is only
		/// meaningful with the object type it was built for.
		/// </summary>
		internal const int FIELD_CRL_LASTUPDATE = 0x02; // дата последнего обновления списка
		internal const int FIELD_CRL_NEXTUPDATE = 0x04; // дата ближайшего обновления списка
		internal const int FIELD_CRL_NUMBER = 0x08; // номер списка
		// для последующих полей порядок следует изменить в sscrl.cpp - struct CrlField crlFields[] = {
		internal const int FIELD_CRL_REVOKED = 0x10; // указатель на закодированные данные в сертификате отзывов
		internal const int FIELD_CRL_CRLENCODED = 0x20; // закодированные данные CRL
		internal const int FIELD_CRL_CRLHASH = 0x40; // хэш CRL
		/// <summary>
		/// 0x7F covers the seven CRL field bits, 0x01 to 0x40.
		/// </summary>
		internal const int FIELD_CRL_ALL = 0x7F; // любые поля CRL
	}

	/// <summary>
	/// Bit positions follow the X.509 keyUsage order, from digitalSignature at bit 0 to
	/// decipherOnly at bit 8.
	/// </summary>
	[Flags]
	public enum KeyUsages
	{
		digitalSignature = (1 << 0),
		nonRepudiation = (1 << 1),
		keyEncipherment = (1 << 2),
		dataEncipherment = (1 << 3),
		keyAgreement = (1 << 4),
		keyCertSign = (1 << 5),
		cRLSign = (1 << 6),
		encipherOnly = (1 << 7),
		decipherOnly = (1 << 8),
		none = 0
	}

	[Flags]
	public enum VerifyFlags
	{
		/// <summary>
		/// Values are bits and may be combined.
		/// </summary>
		NoFlag = 0x00000000,

		/// <summary>
		/// The three reserved bits are accepted but have no effect yet.
		/// </summary>
		VerifyKeyUsage = 0x00000008, //зарезервирован - пока не реализован
		VerifyPolicy = 0x00000010, //зарезервирован - пока не реализован
		VerifyExtendedKeyUsage = 0x00000020, //зарезервирован - пока не реализован

		/// <summary>
		/// Проверять статус минимального количества подписей (при наличии одной ошибки или подписантов меньше готова возвращается ошибка)
		/// </summary>
		VerifyMinimumSigns = 0x00000080,

		/// <summary>
		/// не проверять статус сертификатов (CRL) 
		/// НЕ использовать, если используется CDP
		/// </summary>
		NoCrlCheck = 0x00000200,

		/// <summary>
		/// не учитывать 
		/// ошибки проверки времени сертификата NotBefore и NotAfter
		/// </summary>
		NoTimeCheck = 0x00000400,

		/// <summary>
		/// не учитывать время появления списков отзывов 
		/// </summary>
		NoCacheCertificate = 0x00000800,

		/// <summary>
		/// сертификаты для проверки берутся только из списка входных параметров
		/// используется для проверки на полученных клиентом в сообщении сертификатах
		/// </summary>
		NoAttachedCertificate = 0x00001000,

		/// <summary>
		/// проверяется действительность сертификата, на время отзыва (данные из списка отзыва)
		/// В CryptLib  добавлен этот флаг и CRL в обработку Params->use_revoked_time, use_revoked
		/// </summary>
		UseRevocationTime = 0x00002000,
	}

	[Flags]
	public enum VerifyPolicyFlags
	{
		/// <summary>
		/// NoTimeCheck here is 0x04, unlike 0x400 in VerifyFlags, so the two enums cannot be
		/// swapped.
		/// </summary>
		NoFlag = 0x00000000,
		// флаги расширенных действий обработки полей сертификата <параметр Flags>
		NoTimeCheck = 0x00000004,
	}

	/// <summary>
	/// Формат XML объекта с ошибками обработки экспортируемых объектов для соответствующих кодов <битовых флагов> существует только 3
	/// </summary>
	public enum ExportObjectType
	{
		/// <summary>
		/// The values are single bits, so they can be tested as flags even though the enum is not
		/// marked Flags.
		/// </summary>
		NewRequest = 4,
		RevocationRequest = 8,
	}

	/// <summary>
	/// Тип поля объекта 
	/// </summary>
	public enum ExtensionType
	{
		/// <summary>
		/// The values match ASN.1 universal tag numbers; -1 marks an unknown tag.
		/// </summary>
		Asn1Undefined = -1,
		Asn1Boolean = 1,
		Asn1Integer = 2,
		Asn1BitString = 3,
		Asn1OctetString = 4,
		Asn1Null = 5,
		Asn1Object = 6,
		Asn1Descriptor = 7,
		Asn1External = 8,
		Asn1Real = 9,
		Asn1Enumerated = 10,
		Asn1UTF8String = 12,
		Asn1NumericString = 18,
		Asn1PrintableString = 19,
		Asn1TeletexString = 20,
		Asn1VideotexString = 21,
		Asn1IA5String = 22,
		Asn1UTCTime = 23,
		Asn1GeneralizedTime = 24,
		Asn1GraphicString = 25,
		Asn1VisibleString = 26,
		Asn1GeneralString = 27,
		Asn1UniversalString = 28,
		Asn1BmpString = 30,
		/// <summary>
		/// Negative forms are the base tag plus 256, for example 258 for a negative INTEGER, so
		/// they never collide with a real tag number.
		/// </summary>
		Asn1NegInteger = 256 + Asn1Integer,
		Asn1NegEnumerated = 256 + Asn1Enumerated
	}

	#endregion
}
