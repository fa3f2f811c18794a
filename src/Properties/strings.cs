/*
 * Exposes each user-interface text as a static property whose getter looks up the resource of the
 * same name. Get takes the caller's member name through CallerMemberName, so every
 * expression-bodied getter passes its own property name as the key without a string literal. Every
 * read goes through one shared ResourceManager, which picks the entry for the current UI culture
 * and falls back to the neutral resources; this class caches no value.
 */
using System.Resources;
using System.Runtime.CompilerServices;

namespace ObbeZa.Properties
{
    /// <summary>The window's texts, read from strings.resx (embedded as ObbeZa.Properties.strings.resources).</summary>
    internal static class strings
    {
        /// <summary>
        /// Built once for the class. The base name must match the embedded resource's name; if no
        /// resource set is found for it, GetString throws MissingManifestResourceException on the
        /// first property read.
        /// </summary>
        private static readonly ResourceManager resourceManager = new ResourceManager("ObbeZa.Properties.strings", typeof(strings).Assembly);

        /// <summary>
        /// The properties below call Get with no argument, so the compiler fills key with the
        /// calling property's name; reading Text_Size, for example, looks up "Text_Size".
        /// </summary>
        private static string Get([CallerMemberName] string key = null)
        {
            // GetString returns null for a key missing from the resources, so a property with no
            // matching entry yields null rather than throwing; string concatenation treats that
            // null as empty.
            return resourceManager.GetString(key);
        }

        /// <summary>
        /// Each property name is the resource key letter for letter, case and spelling included;
        /// renaming a property without renaming its resx entry makes it return null.
        /// </summary>
        internal static string Error_Anerroroccurredwhiletransferringfilesasthedestinationdoesnothavewritepermission => Get();
        internal static string Error_EntervalidPersonalKey => Get();
        internal static string Error_UnabletotransferfileTryagain => Get();
        internal static string Header_Computer => Get();
        internal static string Message_AbortedRemoteprintingpleasetryagain => Get();
        internal static string Message_AnerroroccurredTryagain => Get();
        internal static string Message_Anerroroccurredwhiletransferringoneormorefilesastheydonothavereadwritepermission => Get();
        internal static string Message_Connectionfailedheremoteuserhasrefusedtheconnection => Get();
        internal static string Message_CouldnotRenametheRemoteFile => Get();
        internal static string Message_CouldnotrenametheRemotefolder => Get();
        internal static string Message_Couldnotrenamethefile => Get();
        internal static string Message_Couldnotrenamethefolder => Get();
        internal static string Message_Ensurethatauserisloggedinontheremotecomputertoinitiatefiletransfer => Get();
        internal static string Message_Failedtodeletethefile => Get();
        internal static string Message_Failedtodeletethefolder => Get();
        internal static string Message_FileTransferFailed => Get();
        internal static string Message_FileexitsinRemoteComputerDoyouwanttooverwritetheexistingfile => Get();
        internal static string Message_Filetransferstopped => Get();
        internal static string Message_GrantaccesstothisfolderfromyourremotemachinesSecurityPrivacypreferenceslocatedinSystemPreferencesFilesandFolders => Get();
        internal static string Message_InvalidPersonalKey => Get();
        internal static string Message_Invalidusernameorpassword => Get();
        internal static string Message_LowdiskspaceindestinationmachineFreeupspaceandtryagain => Get();
        internal static string Message_RemoteconnectiontothiscomputerisblockedforthiscontactorIPaddress => Get();
        internal static string Message_Renameoperationignored => Get();
        internal static string Message_Selectfiles_folderstotransfer => Get();
        internal static string Message_Selectvaliddestinationpath => Get();
        internal static string Message_Selectvalidsourcepaths => Get();
        internal static string Message_SpecifiedLocalPathdoesnotexist => Get();
        internal static string Message_SpecifiedRemotePathdoesnotexist => Get();
        internal static string Message_Thisdestinationalreadycontainsafilenamed => Get();
        internal static string Message_UnabletoprintdocumentTryagain => Get();
        internal static string Message_couldnotbecreatedAbortingfiletransfer => Get();
        internal static string Message_existsinRemoteComputerDoyouwanttooverwritetheexistingfile => Get();
        internal static string Message_existsinthisComputerDoyouwanttooverridetheexistingfile => Get();
        /// <summary>
        /// These keys, like all others, are looked up exactly as spelled here, so the resx entries
        /// must carry the same prefixes.
        /// </summary>
        internal static string Messagr_FiletransferisinprogressDoyouwanttoabortFileTransfer => Get();
        internal static string Mrssage_Areyousureyouwanttodeletetheselectedfilesfolders => Get();
        internal static string ReconnectionMessage_Connectionfailed => Get();
        /// <summary>
        /// Read on demand like the rest: a change of UI culture at run time shows on the next read,
        /// since no value is kept.
        /// </summary>
        internal static string String_Boutof => Get();
        internal static string String_Donothavepermissiontoaccess => Get();
        internal static string String_GBoutof => Get();
        internal static string String_Hours => Get();
        internal static string String_KBoutof => Get();
        internal static string String_MBoutof => Get();
        internal static string String_Minutes => Get();
        internal static string String_NewFolder => Get();
        internal static string String_Seconds => Get();
        internal static string String_Transferring => Get();
        internal static string Text_Acquiringfiledetails => Get();
        internal static string Text_Completed => Get();
        internal static string Text_Connectionfailedtryagain => Get();
        internal static string Text_Couldnotdeletefolderfile => Get();
        internal static string Text_Couldnotdeletefoldersfiles => Get();
        internal static string Text_Doyouwanttocancelthefiletransfer => Get();
        internal static string Text_Filepath => Get();
        internal static string Text_Files => Get();
        internal static string Text_Filetransferaborted => Get();
        internal static string Text_FiletransferabortedduetoLowdiskspaceindestination => Get();
        internal static string Text_Filetransfercomplete => Get();
        internal static string Text_Filetransfersuccessfullycompleted => Get();
        internal static string Text_Foldercreatedsuccessfully => Get();
        internal static string Text_Foldercreationfailed => Get();
        internal static string Text_Folders => Get();
        internal static string Text_NoFilesorFolders => Get();
        internal static string Text_Oneormorefilesdidnottransfersucessfully => Get();
        internal static string Text_Printing => Get();
        internal static string Text_ProcessingRemotePrint => Get();
        internal static string Text_RemotePCprintingcancelled => Get();
        internal static string Text_RemotePCprintingcompleted => Get();
        internal static string Text_RemotePrintingFailedTryagain => Get();
        internal static string Text_RetryingRemotePCprinting => Get();
        internal static string Text_Size => Get();
        internal static string Text_Skipped => Get();
        internal static string Text_SkippedFiletransfer => Get();
        internal static string Text_SkippedtheFiletransfer => Get();
        internal static string Text_Startedthedocumentsprintingprocess => Get();
        internal static string Text_Successfullyrenamedthefilefolder => Get();
        internal static string Text_Thefolder => Get();
        internal static string Text_Timeremaining => Get();
        internal static string Text_Transferringfile_s => Get();
        /// <summary>
        /// The properties follow case-sensitive ordinal order of their names, so names led by a
        /// lowercase letter sort after the capitalised ones in their group; the order has no effect
        /// on lookup.
        /// </summary>
        internal static string Text_couldnotbecreatedAccessisdenied => Get();
        internal static string Text_error => Get();
        internal static string Text_folderfiledeletedsucessfully => Get();
        internal static string Text_foldersfilesdeletedsucessfully => Get();
        internal static string Text_remaining => Get();
        /// <summary>
        /// A resx entry with no property in this list can't be read through this class, because
        /// resourceManager is private.
        /// </summary>
        internal static string Title_FileTransfer => Get();
    }
}
