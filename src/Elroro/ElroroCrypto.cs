using System;

namespace CYRIBEX.Crypto.Elroro
{
	public enum PkiType
	{
		GOST = 1,
		RSA = 2,
	}

	[Flags]
	public enum PkiInitializeFlags
	{
		/// <summary>
		/// Values are bits and may be combined; NoFlag means default initialization.
		/// </summary>
		NoFlag = 0x00000000,
		NoCrlUpdate = 0x00000001,
		InitCheckExpired = 0x00000002,
		NoLdap = 0x00000004,
		NoKeyUnload = 0x00000008,
		CheckExpiredReq = 0x00000010,
		NoSaveCash = 0x00000020,
		UseRegistry = 0x00000040,
		ForceCacheCerts = 0x00000080,
		AllowRAinChain = 0x00000100,
		/// <summary>
		/// The top bit does not fit a positive int, so unchecked is needed to cast it; the
		/// resulting enum value is negative.
		/// </summary>
		InitVerifyCtx = unchecked((int)0x80000000),
	}

	/// <summary>
	/// Ошибки проверки подписи
	/// </summary>
	public enum SignatureVerifyResult
	{
		/// <summary>
		/// Values are negative ints and line up with VCERT_E_* codes as signed 32-bit numbers; for
		/// example 0xE0700001 read as int is -529530879, which is GenericError.
		/// </summary>
		GenericError = -529530879,
		VerifyError = -529530855,
		VerifyCertificateError = -529530828,
		CertificateMissing = -529530827,
		CertificateExpired = -529530826,
		CertificateDamaged = -529530825,
		CertificateRevoked = -529530823,
		CertificateUntrusted = -529530822,
		CrlMissing = -529530821,
		CrlExpired = -529530820,
		CrlDamaged = -529530819,
		BuildChainError = -529530817,
		TooMuchCertError = -529530816,
		InvalidUsage = -529530815,
		/// <summary>
		/// Each code maps one to one onto a VCERT_E_* verification error with the same bits.
		/// </summary>
		InvalidSignature = -529530814,
		PublicKeyNotFound = -529530813,
		/// <summary>
		/// -529530810 equals 0xE0700046 read as signed, so it matches VCERT_E_CERT_NOT_FOUND.
		/// </summary>
		CertificateNotFound = -529530810,

		/// <summary>
		/// Подпись проверена успешно
		/// </summary>
		VerifyOk = 0
	}


	#region VCryptLib functions flags

	// коды для операции поиска сертификата по значению поля и типу
	public enum CertificateIdType
	{

		/// <summary>
		/// не определено
		/// </summary>
		Unknown = -1,

		/// <summary>
		/// издатель и серийный номер
		/// </summary>
		IssuerAndSerial = 0,

		/// <summary>
		/// идентификатор ключа
		/// </summary>
		KeyId = 1,

		/// <summary>
		/// хэш сертификата
		/// </summary>
		CertificateHash = 2,

		/// <summary>
		/// псевдоним
		/// </summary>
		Alias = 3

	}
	
	/// <summary>
	/// Bits here are not shared with DecryptFlags: NoCache is 0x40 here but 0x02 there, so flags
	/// from one enum must not be passed as the other.
	/// </summary>
	[Flags]
	public enum EncryptFlags
	{

		NoFlag = 0x00000000,

		/// <summary>
		/// искать сертификат получателя на удаленном узле
		/// </summary>
		EncryptRemote = 0x00000004,

		/// <summary>
		/// выбрать сертификат получателя в диалоге
		/// </summary>
		EncryptSelectUi = 0x00000008,

		/// <summary>
		/// пропустить учет в кэше
		/// дополнительный флаг может использоваться во всех доступных операциях: шифровании, расшифровании, подписи и проверке
		/// </summary>
		NoCache = 0x00000040,
	}

	[Flags]
	public enum DecryptFlags
	{
		/// <summary>
		/// NoCache has a different bit than in EncryptFlags and FindFlags.
		/// </summary>
		NoFlag = 0x00000000,

		/// <summary>
		/// пропустить учет в кэше
		/// дополнительный флаг может использоваться во всех доступных операциях: шифровании, расшифровании, подписи и проверке
		/// </summary>
		NoCache = 0x00000002,
	}
	
	/// <summary>
	/// Типы шифрованных пакетов
	/// </summary>
	[Flags]
	public enum EncryptedType : uint
	{

		/// <summary>
		/// без заголовка. данные представляют собой нешифрованные данные, зашифрованные на ключе получателя, и далее помещенные в бинарный объект
		/// передача ключа получателю производится на стороне защищенного протокола
		/// </summary>
		Simple = 0,

		/// <summary>
		/// стандарт PKCS#7
		/// </summary>
		PKCS7 = 1
	}

	/// <summary>
	/// Ошибки CAPICOM
	/// </summary>
	public enum PkiErrorCode : uint
	{
		/// <summary>
		/// превышено максимальное количество запросов в минуту
		/// </summary>
		VCERT_E_SESSION_BLOCKED = 0xA02000AAu,

		/// <summary>
		/// неверный пароль или имя пользователя
		/// </summary>
		VCERT_E_INVALID_CREDENTIALS = 0xE02000A8u,

		/// <summary>
		/// доступ запрещен
		/// </summary>
		VCERT_E_ACCESS_DENIED = 0xE02000A9u,

		/// <summary>
		/// не верная информация о клиенте
		/// </summary>
		VCERT_E_CLIENT_INFO = 0xE02000ABu,

		/// <summary>
		/// небезопасный вход (с "неправильного" клиента)
		/// </summary>
		VCERT_E_UNSECURE_CREDENTIALS = 0xE02000ACu,

		/// <summary>
		/// переподписание запрещено (запрос разрешен с сертификатом)
		/// </summary>
		VCERT_E_RESIGN_PROHIBIT = 0xE02000ADu, //(запрос разрешен с сертификатом)

		/// <summary>
		/// 4 Общая ошибка
		/// </summary>
		VCERT_E_GENERIC = 0xE0700001u,

		/// <summary>
		/// 5 Общая ошибка
		/// </summary>
		VCERT_E_INVALID_PARAMETER = 0xE0700002u, //Неверный аргумент функции

		/// <summary>
		/// 6 Общая ошибка
		/// </summary>
		VCERT_E_INVALID_CONTEXT = 0xE0700003u, //Неправильное состояние сессии

		/// <summary>
		/// 7 Общая ошибка
		/// </summary>
		VCERT_E_OPERATION_NOT_SUPPORTED = 0xE0700004u, //Операция не поддерживается

		/// <summary>
		/// 8 Общая ошибка
		/// </summary>
		VCERT_E_INVALID_FLAG = 0xE0700005u, //Недопустимый параметр в флагах

		/// <summary>
		/// 9 Общая ошибка
		/// </summary>
		VCERT_E_NO_MEMORY = 0xE0700006u, //Недостаточно памяти

		/// <summary>
		/// Codes in the 0xE070xxxx range are toolkit errors; the high bits mark severity and
		/// facility, and the low word is the error number.
		/// </summary>
		VCERT_E_HASH = 0xE0700007u, //Ошибка инициализации криптоалгоритмом

		/// <summary>
		/// Ошибки установки и настройки
		/// </summary>
		VCERT_E_CERT_USAGE = 0xE0700008u,

		/// <summary>
		/// 1 Ошибка при установке и настройке
		/// </summary>
		VCERT_E_CERT_FIND_PRIVATE_KEY = 0xE0700009u, //Ошибка поиска закрытого ключа

		/// <summary>
		/// 3 Ошибки установки и настройки
		/// </summary>
		VCERT_E_PKCS7_SET_TYPE = 0xE070000Au,

		/// <summary>
		///5 Ошибки установки и настройки
		/// </summary>
		VCERT_E_PKCS7_ADD_SIGNATURE = 0xE070000Cu, //Ошибка добавления данных для подписи

		/// <summary>
		/// 6 Ошибки установки и настройки
		/// </summary>
		VCERT_E_PKCS7_ADD_CERTIFICATE = 0xE070000Du, //Ошибка добавления сертификата

		/// <summary>
		/// 7 Ошибки установки и настройки
		/// </summary>
		VCERT_E_PKCS7_CONTENT_NEW = 0xE070000Eu,

		/// <summary>
		/// 9 Ошибки установки и настройки
		/// </summary>
		VCERT_E_PKCS7_I2D = 0xE0700010u,

		/// <summary>
		/// 10 Ошибки установки и настройки
		/// </summary>
		VCERT_E_PKEY_NOT_GOST = 0xE0700011u,

		/// <summary>
		/// 11 Ошибки установки и настройки
		/// </summary>
		VCERT_E_SIGN = 0xE0700012u, //Ошибка при создании подписи

		/// <summary>
		/// The numbering has gaps, for example from 0x13 to 0x19, so codes cannot be walked as a
		/// dense range.
		/// </summary>
		VCERT_E_VERIFY_POLICY = 0xE0700013u, //Ошибка проверки политики

		VCERT_E_VERIFY_EXTKEYUSAGE = 0xE0700014u, //Ошибка проверки расширенного ключа

		VCERT_E_PKCS7_READ = 0xE0700015u, //Невыделено место под структуру PKCS#7

		VCERT_E_VERIFY = 0xE0700019u, //Ошибка проверки


		VCERT_E_VERIFY_FORMAT = 0xE070001Au, //Неизвестный формат подписанного файла

		VCERT_E_DELETE_SIGN = 0xE070001Bu, //Ошибка удаления подписи из файла,

		VCERT_E_PKCS7_SET_CIPHER = 0xE070001Du, //Ошибка привязки алгоритма шифрования и БСВ

		/// <summary>
		/// 14 Ошибки установки и настройки
		/// </summary>
		VCERT_E_PKCS7_SET_CIPHER_INFO = 0xE070001Eu, //Ошибка формирования информации об алгоритме шифрования,blob,pki

		/// <summary>
		/// 15 Ошибки установки и настройки
		/// </summary>
		VCERT_E_PKCS7_ADD_RECIPIENT = 0xE070001Fu, //Ошибка формирования информации, ассоциированной с получателем: открытый ключ,cert

		/// <summary>
		/// 16 Ошибки установки и настройки
		/// </summary>
		VCERT_E_PKCS7_ENCRYPT = 0xE0700020u, //Ошибка формирования зашифрованного сообщения и получение SessionID

		VCERT_E_ENCRYPT = 0xE0700021u, //Ошибка шифрования

		VCERT_E_PKCS7_WRONG_TYPE = 0xE0700022u, //Неизвестный тип сообщения

		VCERT_E_EVP_GET_CIPHER = 0xE0700023u, //Ошибка выделения памяти для библиотеки шифрования

		VCERT_E_DECRYPT_NO_RECIPIENTS = 0xE0700024u, //Список получтелей не найден в сообщении

		VCERT_E_DECRYPT_NO_SENDER = 0xE0700025u, //В сообщении отсутствует информация об отправителе

		VCERT_E_DECRYPT_NO_RECIPIENT = 0xE0700026u, //Не найдена информация по данному получателю

		VCERT_E_PKCS7_DECRYPT = 0xE0700027u, //Ошибка извлечения сессионного ключа

		VCERT_E_DECRYPT = 0xE0700028u, //Ошибка расшифрования

		/// <summary>
		/// 9 Ошибки установки и настройки
		/// </summary>
		VCERT_E_RANDOM = 0xE0700029u, //Ошибка работы датчика случ.чисел

		/// <summary>
		/// The values 0x2A to 0x2C are skipped here and reused in the 0xE071 configuration range
		/// below.
		/// </summary>
		VCERT_E_OPEN_PSE = 0xE070002Du, //Ошибка открытия ФКН/ESMART хранилища

		VCERT_E_OPEN_LOCALSTORE = 0xE070002Eu, //Ошибка открытия локального хранилища

		VCERT_E_VERIFY_STORE_USAGE = 0xE070002Fu, //Ошибка проверки не содержится в локальном хранилище

		VCERT_E_VERIFY_STORE = 0xE0700030u, //Ошибка проверки сертификата в локальном хранилище


		VCERT_E_VERIFY_CERT = 0xE0700034u, //Ошибка проверки сертификатов


		VCERT_E_CERT_MISSING = 0xE0700035u, //Ошибка проверки, сертификат не найден

		VCERT_E_CERT_EXPIRED = 0xE0700036u, //Ошибка проверки срока действия сертификата

		VCERT_E_CERT_DAMAGED = 0xE0700037u, //Ошибка выделения памяти для проверки сертификата

		VCERT_E_CERT_BROKEN_CONSTRAINT = 0xE0700038u, //Нарушение seqConstraint

		VCERT_E_CERT_REVOKED = 0xE0700039u, //Ошибка проверки отозванного сертификата

		VCERT_E_CERT_UNTRUSTED = 0xE070003Au, //Ошибка проверки недоверенного сертификата

		VCERT_E_CRL_MISSING = 0xE070003Bu, //Ошибка проверки, нет списка отозванных сертификатов

		VCERT_E_CRL_EXPIRED = 0xE070003Cu, //Ошибка проверки текущего списка отозванных сертификатов

		VCERT_E_CRL_DAMAGED = 0xE070003Du, //Ошибка проверки неизвестный список сертификатов

		/// <summary>
		/// 5 Ошибки проверки сертификатов
		/// </summary>
		VCERT_E_CERT_BROKEN_HIERARCHY = 0xE070003Eu, //Ошибка разбора цепочки сертификатов

		VCERT_E_CHAIN_ERROR = 0xE070003Fu, //Ошибка выстраивания цепочки

		VCERT_E_TOO_MUCH_CERT = 0xE0700040u, //Слишком много сертификатов. Переполнение буфера сертификатов

		VCERT_E_INVALID_USAGE = 0xE0700041u, //Несовместимое использование сертификата

		VCERT_E_INVALID_SIGNATURE = 0xE0700042u, //Неверный тип подписи

		VCERT_E_OPENKEY_NOT_FOUND = 0xE0700043u, //Не найден сертификат подписанта

		VCERT_E_SELFCHECK = 0xE0700044u, //Самопроверка

		VCERT_E_UPDATECRL = 0xE0700045u, //Ошибка обновления локальных списков сертификатов

		VCERT_E_CERT_NOT_FOUND = 0xE0700046u, //Сертификат не найден

		VCERT_E_CERT_NOT_YET_VALID = 0xE0700047u, //Серт. еще не вступил в действие

		VCERT_E_REQ_NOT_FOUND = 0xE0700048u, //Запрос на сертификат не найден

		VCERT_E_KEY_EXPIRED = 0xE070004Cu, //Срок действия ключа подписи истек

		VCERT_E_KEY_NOT_YET_VALID = 0xE070004Du, //Срок действия ключа подписи еще не наступил

		VCERT_E_CRL_NOT_YET_VALID = 0xE070004Eu, //Серт. еще не вступил в действие

		VCERT_E_INIT_CSP = 0xE070004Fu, //Ошибка инициализации CSP

		VCERT_E_SIGN_INIT = 0xE0700053u, //Ошибка инициализации подписи PSE?

		VCERT_E_CRYPTO_INIT = 0xE0700054u, //Ошибка инициализации крипто библиотеки

		VCERT_E_OPEN_PROFILES_KEY = 0xE070005Fu, //Ошибка инициализации CAPI

		/// <summary>
		/// The profile list has no entry at the index asked for: the end of the list.
		/// </summary>
		VCERT_E_REGISTRY_SCAN = 0xE0700060u,

		/// <summary>
		/// A warning: verification ran, but a signature did not pass.
		/// </summary>
		VCERT_W_ERROR = 0xA0700001u,

		/// <summary>
		/// A search found nothing.
		/// </summary>
		VCERT_I_NOT_FOUND = 0x60700001u,

		/// <summary>
		/// Codes from 0x81 up cover sessions, files and objects rather than signature checks.
		/// </summary>
		VCERT_E_FIND_SESSION = 0xE0700081u, //Неверно задана сессия


		VCERT_E_SIGNLEN = 0xE0700082u, //Неправильная длина подписи

		VCERT_E_DECRYPT_FORMAT = 0xE0700083u, //Неправильный формат зашифрованных данных


		VCERT_E_ADD_OBJECT = 0xE0700087u, //Ошибка добавления сертификата/CRL

		VCERT_E_OPEN_INFILE = 0xE070008Bu, //Ошибка открытия входного файла

		VCERT_E_OPEN_OUTFILE = 0xE070008Cu, //Ошибка открытия выходного файла

		VCERT_E_READ_FILE = 0xE070008Du, //Ошибка чтения файла

		VCERT_E_WRITE_FILE = 0xE070008Eu, //Ошибка записи в файл

		VCERT_E_FILE_LENGTH = 0xE070008Fu, //Ошибка определения размера файла

		VCERT_E_FILE_MAPPING = 0xE0700090u, //Ошибка отображения файла в память

		VCERT_E_DELETE_OBJECT = 0xE0700091u, //Ошибка удаления сертификата

		VCERT_E_INSUFFICIENT_SIGNS = 0xE0700092u, //Подпись не корневая

		VCERT_E_VERIFY_CRL = 0xE0700093u, //Ошибка проверки

		VCERT_E_GET_PUBKEY = 0xE0700094u, //Ошибка проверки, получения открытого ключа

		VCERT_E_REQ_NEW = 0xE0700098u, //Ошибка формирования запроса на сертификат: создание объекта запроса

		VCERT_E_REQ_SIGN = 0xE070009Au, //Ошибка формирования запроса на сертификат: подпись

		VCERT_E_MAKE_REVREQ = 0xE070009Bu, //Ошибка создания запроса на аннулирования

		VCERT_E_SIGN_REVREQ = 0xE070009Cu, //Ошибка подписи запроса на аннулирование

		VCERT_E_LOAD_PRIVATE_KEY = 0xE070009Du, //Ошибка загрузки секретного ключа

		VCERT_E_ADD_SIGNER = 0xE070009Eu, //Ошибка при добавлении параметров

		VCERT_E_PKCS7_DATA_INIT = 0xE070009Fu,

		VCERT_E_BIO_WRITE = 0xE07000A0u,

		VCERT_E_OPEN_IDP = 0xE07000A1u,

		VCERT_E_READ_IDP = 0xE07000A2u,

		VCERT_E_SESSIONCORRUPTED = 0xE07000A3u,

		VCERT_E_MAC = 0xE07000A4u,

		VCERT_E_CRYPT = 0xE07000A5u,

		VCERT_E_SPOOFING = 0xE07000A6u,

		VCERT_E_CERTDONOTMATCH = 0xE07000A7u,

		VCERT_E_XMLINIT = 0xE07000A8u,


		/// <summary>
		/// 2 Ошибки конфигурационных файлов
		/// </summary>
		VCERT_E_OPEN_CONFIG = 0xE071002Au, //Ошибка открытия файла

		/// <summary>
		/// 3 Ошибки конфигурационных файлов
		/// </summary>
		VCERT_E_READ_CONFIG = 0xE071002Bu, //Ошибка чтения из файла

		/// <summary>
		/// 4 Ошибки конфигурационных файлов
		/// </summary>
		VCERT_E_NO_DEFAULT_CONFIG = 0xE071002Cu, //Ошибка прочитан, файл не записан

		/// <summary>
		/// The 0xE072 range holds search and user-interaction results, separate from the 0xE070
		/// core errors.
		/// </summary>
		VCERT_E_TOO_MANY_CERTS_FOUND = 0xE0720089u,

		/// <summary>
		/// A cancelled selection dialog is reported as an error code, so callers must tell it apart
		/// from a real failure.
		/// </summary>
		VCERT_E_USER_CANCEL = 0xE072008Au,
	}

	[Flags]
	public enum FindFlags
	{
		/// <summary>
		/// Values are bit flags; NoTimeCheck and NoVerify widen the search to return certificates
		/// that would otherwise be rejected.
		/// </summary>
		NoFlag = 0x00000000,

		/// <summary>
		/// критерии поиска дополняются данными пользователя, осуществляющего работу с CSP
		/// </summary>
		FindMy = 0x00000001, 
		/// <summary>
		/// FindRemote and FindSelectUi use the same bits 0x4 and 0x8 as EncryptRemote and
		/// EncryptSelectUi.
		/// </summary>
		FindRemote = 0x00000004,
		FindSelectUi = 0x00000008,

		/// <summary>
		/// не проверять срок действия сертификата
		/// </summary>
		NoTimeCheck = 0x00000010,

		/// <summary>
		/// поиск осуществляется без проверки сертификатов, т.е. будут возвращены сертификаты, в том числе и недействительные
		/// </summary>
		NoVerify = 0x00000020,

		/// <summary>
		/// The same bit 0x40 as EncryptFlags.NoCache.
		/// </summary>
		NoCache = 0x00000040,
	}

	#endregion
}
