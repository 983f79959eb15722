using System;


namespace Quanotra.CryptoBackup
{
	/// <summary>
	/// Member names are the keys in the Strings resources, so renaming a member breaks its lookup.
	/// </summary>
	public enum ResourceId
	{
		NothingToDoMessage,
		MsgSettingsImportOk,
		ErrSettingRegistrationFailed,
		ErrSlotInvalid,
		MsgUploadOk,
		GenericException,
		ErrNoFile,
		CannotDecrypt,
		SaveAsTitle,
		FilterAllFiles,
		MsgDecryptionOk,
		ErrDecryptionFailed,
		CorruptedSettings,
		InvalidSettingsFile,
		InvalidSettings,
	}
}
