/*
 * Represents one log or interface message as a format template plus optional substitution
 * arguments and an optional hex color, and renders it as text. The constructor copies any
 * arguments it is given. FormatWithoutColor fills the placeholders with string.Format, and Format
 * then wraps that result in a <color=...> tag when a color is set. ToString renders the stored
 * template through Format. The two implicit conversions let plain strings, including the
 * k-prefixed constants below, be passed wherever a LogString is expected, and let a LogString be
 * used where a string is expected.
 */
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// An instance holds no reference to where the message is shown. The caller chooses plain text
/// through FormatWithoutColor, or marked-up text through Format, ToString or the string conversion.
/// The instance fields are private or readonly, so rendering an instance twice with the same
/// template gives the same text.
/// </summary>
public class LogString
{
    /// <summary>
    /// The template rendered by ToString. It is readonly, so an instance always renders the
    /// template it was built with. When no arguments are stored, a null template renders as null.
    /// When arguments are stored, string.Format rejects a null template with an exception.
    /// </summary>
    public readonly string FormatString;
    /// <summary>
    /// Null when no arguments were passed, which makes formatting skip string.Format entirely and
    /// leaves any braces in the template untouched. Otherwise it is a copy owned by this instance
    /// and is never exposed.
    /// </summary>
    List<string> FormatArguments;
    /// <summary>
    /// The color text inserted verbatim into the opening markup tag, with null meaning no tag.
    /// Nothing checks its form, so whatever string is given here appears in the output as is.
    /// </summary>
    string HexColor;

    /// <summary>
    /// The constants share one naming scheme: a k prefix, the wording in camel case, and _0_, _1_
    /// and so on marking where the placeholders {0}, {1} appear in the text. Those down to
    /// kPatchNotNeeded hold no placeholders and read like short labels. They can be passed straight
    /// to any LogString parameter through the implicit conversion and render exactly as written.
    /// </summary>
    public const string kApplicationPath = "Application Path";
    public const string kPathToapkOraab = "Path to .apk or .aab";
    public const string kApplicationVersion = "Application Version";
    public const string kVersionCode = "Version Code";
    public const string kVersionName = "Version Name";
    public const string kSigningInformation = "Signing Information";
    public const string kKeystore = "Keystore";
    public const string kKeystorePassword = "Keystore Password";
    public const string kKeyAlias = "Key Alias";
    public const string kKeyAliasPassword = "Key Alias Password";
    public const string kResults = "Results";
    public const string kPath = "Path";
    public const string kResultLogs = "Result Logs";
    public const string kBrowse = "Browse";
    public const string kReveal = "Reveal";
    public const string kClearForm = "Clear Form";
    public const string kPatch = "Patch";
    public const string kInstall = "Install";
    public const string kClearLogs = "Clear Logs";
    public const string kVersionCodePlaceholder = "Version Code Placeholder";
    public const string kVersionNamePlaceholder = "Version Name Placeholder";
    public const string kKeystorePlaceholder = "Keystore placeholder";
    public const string kPassword = "Password";
    public const string kKeyAliasPlaceholder = "Key Alias Placeholder";
    public const string kPathToPatchedapkOraab = "Path to patched .apk or .aab";
    public const string kPatchResults = "Patch Results";
    public const string kApplicationDLLPath = "Application DLL Path";
    public const string kNone = "None";
    public const string kSuccess = "Success";
    public const string kFailed = "Failed";
    public const string kInProgress = "In Progress";
    public const string kUnityApplicationPatcher = "Unity Application Patcher";
    public const string kWindowsApplicationPatcher = "Windows Application Patcher";
    public const string kSignPatchedApplication = "Sign patched application";
    /// <summary>
    /// Language names. Like every constant here they are const, so their values are compiled into
    /// each place that uses them.
    /// </summary>
    public const string kChinese = "Chinese";
    public const string kEnglish = "English";
    public const string kJapanese = "Japanese";
    public const string kKorean = "Korean";
    public const string kCurrentLanguageInEnglish = "CurrentLanguageInEnglish";
    public const string kApplicationPatcher = "Application Patcher";
    public const string kVersion = "Version";
    public const string kBlankKeystoreWarning = "Blank keystore warning";
    public const string kDLLPathPlaceholder = "DLL path placeholder";
    public const string kPathToTheApplicationToUpdate = "Path to the application to update";
    public const string kOpenLogs = "Open Logs";
    public const string kSkipped = "Skipped";
    public const string kPatchNotFound = "Patch Not Found";
    public const string kPatchNotNeeded = "Patch Not Needed";
    /// <summary>
    /// From here on, many constants carry positional placeholders and need a LogString built with a
    /// matching argument list. For example, kScriptPath_0 with the one-element list {"run.sh"}
    /// renders as "Script Path: run.sh". Built through the implicit conversion instead, the same
    /// constant has no arguments and renders with the literal {0} still in place.
    /// </summary>
    public const string kScriptPath_0 = "Script Path: {0}";
    public const string kWorkingDirectory_0 = "Working Directory: {0}";
    public const string kNotarizationOutput_0 = "Notarization Output: {0}";
    /// <summary>
    /// Two placeholders: the first list element fills {0} and the second fills {1}. A list with
    /// only one element makes string.Format throw a FormatException when this template is rendered.
    /// </summary>
    public const string kFile_0_Hash_1 = "File {0} Hash: {1}";
    public const string kMoreInformationOnExceptionsCanBeFoundInTheDocumentation = "More information on exceptions can be found in the documentation.";
    public const string kMoreInformationOnExceptionsCanBeFoundInThe_0 = "More information on exceptions can be found in the {0}.";
    public const string kPatchHashValueFoundAPatchIsAvailableForTheSpecified_0 = "Patch hash value found. A patch is available for the specified {0}.";
    public const string kDownloadSuccessfulFileSize_0 = "Download successful. File size: {0}";
    public const string kSuccessPatchedFileCanBeFoundAt_0 = "Success, patched file can be found at {0}";
    public const string kCleanedUp_0 = "Cleaned up {0}";
    public const string kNoLibunitysoFoundIn_0_Aborting = "No libunity.so found in '{0}', aborting...";
    public const string kDidntPatchAnyLibunitysoAborting = "Didn't patch any libunity.so, aborting...";
    public const string kSigningSuccessful = "Signing successful";
    public const string kSuccessPatchedApkCanBeFoundAt_0 = "Success, patched apk can be found at '{0}'";
    public const string kSuccessPatchedAabCanBeFoundAt_0 = "Success, patched aab can be found at '{0}'";
    /// <summary>
    /// A bare label with no placeholder. kExitCode_0 and kExitCode_0_n_1 further down are the forms
    /// that take the exit code as an argument.
    /// </summary>
    public const string kExitCode = "ExitCode";
    public const string kBootConfig_0_DoesntExistSkipping = "Boot Config '{0}', doesn't exist, skipping.";
    public const string kBootConfig_0_DidntContainFaultyCommandLineArgumentSkipping = "Boot Config '{0}' didn't contain faulty command line argument, skipping.";
    public const string kNothingToPatchIn_0_1_WasNotFound = "Nothing to patch in '{0}', '{1}' was not found.";
    public const string kPatching_0 = "Patching '{0}'";
    public const string katByte_0 = "at byte {0}";
    public const string kNewVersionCode_0_MustBeGreaterThanExistingVersionCode_1 = "New Version Code ({0}) must be greater than existing Version Code ({1}).";
    public const string kNothingWasPatchedIn_0_Skipping_1_Patching = "Nothing was patched in {0}, skipping {1} patching.";
    public const string kSigningInformationNotProvidedUsingDebugSigning = "Signing information not provided, using debug signing";
    public const string kThePath_0_NeedsToPointToapkOraab = "The path '{0}' needs to point to .apk or .aab";
    public const string kExceptionCaught = "Exception caught";
    public const string kExceptionCaughtDuringThePatchingProcess = "Exception caught during the patching process.";
    public const string kInstalling_0 = "Installing '{0}'";
    public const string kValidatingFilePath_0 = "Validating file path '{0}'";
    public const string kDownloadingPatchNeededListFile_0 = "Downloading patch needed list file {0}";
    public const string kDownloadingPatchedListFile_0 = "Downloading patched list file {0}";
    public const string kComputing_0_Hash = "Computing {0} Hash.";
    public const string kSearchingPatchListFileForHashValue_0 = "Searching patch list file for hash value '{0}'";
    public const string kPatchHashNotFoundAPatchIsNotAvailableForTheSpecified_0 = "Patch hash not found. A patch is not available for the specified {0}";
    public const string kDownloadingPatchedFile_0 = "Downloading patched file '{0}'";
    public const string kWritingPatchedFileContentToPath_0 = "Writing patched file content to path '{0}'";
    public const string kInvalidFileNameFileNameShouldBe_0 = "Invalid file name. File name should be {0}";
    public const string kWebRequestWasNotSuccessfulUrl_0_PleaseCheckYourInternetConnectionAndTryAgainError_1 = "WebRequest was not successful (Url: '{0}'). Please check your internet connection and try again. Error: {1}";
    public const string kPatchingFailedWithACaughtExceptionSeeLogForMoreInformation = "Patching failed with a caught exception, see log for more information.";
    public const string kUnpacking = "Unpacking";
    public const string kUnpacking_0 = "Unpacking '{0}'";
    public const string kPatching = "Patching";
    public const string kPacking = "Packing";
    public const string kPacking_0_To_1 = "Packing '{0}' to '{1}";
    public const string kAligning = "Aligning";
    public const string kAligning_0_1 = "Aligning '{0}' -> '{1}";
    public const string kSigning = "Signing";
    public const string kSigning_0 = "Signing '{0}";
    public const string kUnzipping = "Unzipping";
    public const string kUnzipping_0 = "Unzipping '{0}'";
    public const string kSearchingForLibunityso = "Searching for libunity.so";
    public const string kPatchingManifest = "Patching manifest";
    public const string kDeleting_0 = "Deleting {0}";
    public const string kZipping = "Zipping";
    public const string kZipping_0 = "Zipping '{0}";
    public const string kSelectAnApplicationapkOraabToPatch = "Select an application (.apk or .aab) to patch.";
    public const string kPathTo_0_WithNonASCIICharactersIsNotSupported = "Path to {0} with non-ASCII characters is not supported.";
    public const string kWhenUsingKeyStoreToSignPatched_0_FileKeyStorePasswordKeyAliasAndKeyAliasPasswordCantBeEmpty = "When using key store to sign patched {0} file, key store password, key alias and key alias password can't be empty.";
    public const string kPatchingFailedSeeLogForMoreInformation = "Patching failed, see log for more information.";
    public const string kCompletePatchNotNeeded = "Complete: Patch Not Needed!";
    public const string kCompletePatchSuccessful = "Complete: Patch successful!";
    public const string kAbortingPatchNotFound = "Aborting: Patch Not Found";
    public const string kAbortingPatchFailed = "Aborting: Patch failed";
    public const string k_0_DoesNotNeedToBePatched = "{0} does not need to be patched.";
    public const string kThis_0_FileDoesNotNeedToBePatched = "This {0} file does not need to be patched.";
    public const string kThisApplicationDoesNotNeedToBePatched = "This application does not need to be patched.";
    public const string kNoPatchAvailable = "No patch available.";
    public const string kNoPatchAvailableForThis_0 = "No patch available for this {0}";
    public const string kArchitectureCouldNotBeDeterminedFor_0 = "Architecture could not be determined for {0}.";
    public const string kBundlePathNotFound_0 = "Bundle path not found: {0}";
    public const string kCheckingThe_0_Signature = "Checking the {0} signature.";
    public const string kCodeSigningFailure = "Code signing failure.";
    public const string kComputingUnityPlayerLibraryHashFor_0 = "Computing UnityPlayer library hash for {0}.";
    public const string kDeterminedArchitecture_0 = "Determined architecture: {0}.";
    public const string kDeterminingTheUnityPlayerLibraryArchitectureFor_0 = "Determining the UnityPlayer library architecture for {0}.";
    public const string kDownloadingPatchedLibrary_0 = "Downloading patched library {0}.";
    public const string kErrorOccurredWhileHashingUnityPlayerLibrary_0 = "Error occurred while hashing UnityPlayer library {0}";
    /// <summary>
    /// Expects the exit code as its single argument, given as a string because FormatArguments
    /// holds strings. The trailing period belongs to the template, so an argument of "1" renders as
    /// "ExitCode: 1.".
    /// </summary>
    public const string kExitCode_0 = "ExitCode: {0}.";
    public const string kInvalidUnityApplicationCouldNotLocate_0_ToBePatched = "Invalid Unity application. Could not locate {0} to be patched.";
    public const string kInvalidCommandLineArgumentsSee_0_ForUsage = "Invalid command line arguments. See {0} for usage.";
    public const string kInvalidCommandLineArgumentsSee_0_1_And_2_ForUsage = "Invalid command line arguments. See {0}, {1} and {2} for usage.";
    public const string kPatchHashValueFoundAPatchIsAvailableForTheSpecifiedLibrary_0 = "Patch hash value found. A patch is available for the specified library {0}.";
    public const string kPatchHashValueNotFoundAPatchIsNotAvailableForTheSpecifiedLibrary_0 = "Patch hash value not found. A patch is not available for the specified library {0}.";
    public const string kPatchedUnityPlayerLibraryCanBeFoundAt_0 = "Patched UnityPlayer library can be found at {0}.";
    public const string kSigningInformationNotProvidedUsingDebugSigningKeystore_0 = "Signing information not provided, using debug signing keystore {0}.";
    public const string kSigningTheApp_0 = "Signing the app {0}.";
    public const string kStartingPatch = "Starting patch";
    public const string kPatchingTheManifest = "Patching the manifest";
    public const string kTheAppBundleNotFound_0 = "The app bundle not found: {0}.";
    public const string kTheAppIsWrappedButTheWrapperIsEmpty_0 = "The app is wrapped, but the wrapper is empty: {0}.";
    public const string kTheApp_0_HasBeenAlreadySuccessfullyPatched = "The app {0} has been already successfully patched.";
    public const string kUnhandledException_0 = "Unhandled exception: {0}.";
    public const string kUnityPlayerLibraryHash_0 = "UnityPlayer library hash: {0}.";
    public const string kUse_0_ArgForMoreDetailedLogsOnPatchFailure = "Use {0} arg for more detailed logs on patch failure.";
    public const string kValidatingTheApp_0 = "Validating the app: {0}.";
    public const string kWebRequestFailedFor_0_PleaseCheckYourInternetConnectionAndTryAgainError_1 = "WebRequest failed for {0}. Please check your internet connection and try again. Error: {1}.";
    public const string kWritingPatchedLibraryTo_0 = "Writing patched library to {0}.";
    public const string k_0_IsAMacAppStoreWrapperProcessingTheBundle_1 = "{0} is a Mac App Store wrapper, processing the bundle: {1}.";
    public const string k_0_IsAlreadyPatched = "{0} is already patched.";
    public const string k_0_IsAnIOSiPadOSApplicationAndDoesNotNeedToBePatched = "{0} is an iOS/iPadOS application and does not need to be patched.";
    public const string kUnityPlayerLibrary_0_NotFound = "UnityPlayer library '{0}' not found.";
    /// <summary>
    /// Contains a newline escape, so the rendered message spans two lines. The arguments {"1",
    /// "error text"} give "ExitCode:1" on the first line and "error text" on the second.
    /// </summary>
    public const string kExitCode_0_n_1 = "ExitCode:{0}\n{1}";
    public const string kPatchingOfThe_0_DirectlyIsOnlySupportedForServerBuilds = "Patching of the {0} directly is only supported for server builds.";
    public const string k_0_IsAnUnrecognized_1_AndPatchingIsNotSupported = "{0} is an unrecognized {1} and patching is not supported.";
    public const string k_0_1_FailedToExitIn_3_Ms = "{0} {1} failed to exit in {3} ms";
    public const string kFile_0_CouldNotBeOpened = "File '{0}' could not be opened";
    public const string kSkippingBootconfigFilePatchingBecauseTheApplicationFolderWasNotFound = "Skipping boot.config file patching because the application folder was not found";
    public const string kInvalidPathProvided_0_DoesNotExist = "Invalid path provided. {0} does not exist.";
    public const string kUseThehelpOrhArgForMoreInformationOnTheCommandLineUsageOptionsArguments = "Use the -help or -h arg for more information on the command line usage, options, arguments.";
    public const string kPatchingOfThe_0_DirectlyIsOnlySupportedForServerBuildsPleaseSelectThe_1_Instead = "Patching of the {0} directly is only supported for server builds. Please select the {1} instead.";
    public const string kMissingRequiredFields = "Missing required fields";
    public const string kApplicationPathIsInvalidApplicationPathShouldPointToValidapkOraabAndMustNotBeEmpty = "Application Path is invalid. Application Path should point to valid .apk or .aab and must not be empty.";
    public const string kVersionCodeIsInvalidVersionCodeShouldBeAPositiveIntegerThatIsGreaterThanTheExistingVersionCode = "Version Code is invalid. Version Code should be a positive integer that is greater than the existing Version Code.";
    public const string kIfExistingVersionCodeIsUnknownTryPatchingTheApplicationWithANonzeroIntegerAndReferToTheLogsForTheExistingVersionCode = "If existing Version Code is unknown, try patching the application with a non-zero integer and refer to the logs for the existing Version Code.";
    public const string kApplicationDLLPathIsInvalidApplicationDLLPathShouldPointToAValidUnityPlayerdllAndMustNotBeEmpty = "Application DLL Path is invalid. Application DLL Path should point to a valid UnityPlayer.dll and must not be empty.";
    public const string kApplicationPathIsInvalidApplicationPathShouldPointToValidMacOSApplicationOrMacOSApplicationdylibAndMustNotBeEmpty = "Application Path is invalid. Application Path should point to valid macOS application or macOS application .dylib and must not be empty.";
    public const string kUseOfBoth_0_And_1_ArgsIsNotSupportedPleaseChooseOneAndTryAgain = "Use of both {0} and {1} args is not supported. Please choose one and try again.";
    public const string kUseOfEither_0_Or_1_IsRequired = "Use of either {0} or {1} is required.";
    public const string kTheFollowingArgIsRequired_0 = "The following arg is required: {0}";
    public const string kMissingRequiredArgs = "Missing required args";
    public const string kMissingRequiredandroidwindowsOrmacosArg = "Missing required -android, -windows, or -macos arg.";
    /// <summary>
    /// Two placeholders: the argument name, then the reserved names. Each list element fills
    /// exactly one placeholder, so the caller must join the reserved names into a single string
    /// before building the argument list.
    /// </summary>
    public const string kArgument_0_WasSpecifiedAndRequiresAValueTheStringThatFollowsItHasToBeWellformedAndCantBeAnotherReservedArgumentNameReservedArgumentNamesAre_1 = "Argument {0} was specified and requires a value. The string that follows it has to be well-formed and can't be another reserved argument name. Reserved argument names are: {1}";
    public const string kQueryVersion = "Query Version";
    public const string kExtractingVersionInfoFrom_0 = "Extracting version info from '{0}'.";
    public const string k_0_VersionCode_1_Name_2 = "'{0}' version code = {1}, name = {2}.";
    public const string kCannotExtractVersionInfoFrom_0 = "Cannot extract version info from '{0}'.";
    public const string kCurrentVersionCode_0 = "Current version code: {0}";
    public const string kCurrentVersionName_0 = "Current version name: {0}";
    public const string kParsingVersionInfo = "Parsing version info.";
    public const string kNoUnityPlayersFoundAtPath_0 = "No UnityPlayers found at path '{0}'";
    public const string kInvalidValue_0_ForapplicationPathArgumentPathShouldBeAMacOSApplicationFolderToSpecifyAdylibFileDirectlyUseTheunityPlayerLibraryArgumentInstead = "Invalid value '{0}' for -applicationPath argument. Path should be a MacOS application folder. To specify a .dylib file directly, use the -unityPlayerLibrary argument instead.";
    public const string kFile_0_IsUsedByAnotherProcessAndCouldNotBeOpened = "File '{0}' is used by another process and could not be opened";
    public const string kFailedToOverwriteTheSignatureOf_0_BecauseItsCodeSignatureSectionWasNotTheLastSectionInTheBinary = "Failed to overwrite the signature of '{0}' because it's code signature section was not the last section in the binary.";
    public const string kFailedToProcess_0_BecauseInContainsUnsupportedArchitectureExpectingLittleEndianbitMachOBinariesOrSlices = "Failed to process '{0}' because in contains unsupported architecture. Expecting little endian 64-bit Mach-O binaries or slices.";
    public const string kFailedToProcessCodeSignatureEntitlementsSectionFor_0_UnsupportedFormat = "Failed to process code signature entitlements section for '{0}', unsupported format.";
    public const string kUnsupportedFatConfigurationFor_0_FatMachOBinaryShouldContainSlicesXAndArm = "Unsupported Fat configuration for '{0}'. Fat Mach-O binary should contain 2 slices: x64 and arm64.";
    public const string kEncounteredMismatchingSignaturesForDifferentSlicesOfAFatBinary_0 = "Encountered mismatching signatures for different slices of a Fat binary '{0}'.";
    public const string kErrorOccurredWhileParsingTheAppCodeSignature = "Error occurred while parsing the app code signature";
    public const string kApp_0_UsesHardenedRuntimeAndDoesntContain_1_EntitlementItDoesntRequirePatching = "App '{0}' uses hardened runtime and doesn't contain '{1}' entitlement. It doesn't require patching.";
    public const string kSigningFailedWithMessage_0 = "Signing failed with message: {0}.";
    public const string kRequiredFields = "Required fields";
    public const string kRequiredField = "Required field";
    public const string kAllInputPathsWereNullOrEmpty = "All input paths were null or empty";
    public const string kInvalidCommandLineArgumentsUsehelpOrhOptionsForMoreInformationAboutTheCommandLineArgumentsOrSee_0_ForUsage = "Invalid command line arguments. Use -help or -h options for more information about the command line arguments or see {0} for usage.";
    public const string kOptional = "Optional";
    public const string kFile_0_DoesNotExist = "File {0} does not exist.";
    public const string k_0_FieldIsInvalid = "{0} field is invalid";
    public const string k_0_IsInvalid = "{0} is invalid";
    public const string kIfExistingVersionCodeIsUnknownUse_0_ToDisplayIt = "If existing Version Code is unknown, use {0} to display it.";
    public const string kIfExistingVersionCodeIsUnknownUseTheQueryVersionButtonToDisplayIt = "If existing Version Code is unknown, use the Query Version button to display it.";
    public const string kApplicationPathIsInvalidApplicationPathShouldPointToValidWindowsApplicationThatContainsAtLeastOneUnityPlayerdllAndMustNotBeEmpty = "Application Path is invalid. Application Path should point to valid Windows application that contains at least one UnityPlayer.dll and must not be empty";
    public const string kUseverboseOrvArgForMoreDetailedLogsOnPatchFailure = "Use -verbose or -v arg for more detailed logs on patch failure";
    public const string kPatchingAStandaloneApplication_0 = "Patching a standalone application '{0}'.";
    public const string kCouldntDetermineTheStructureOfTheApplicationWhichCorrespondsToTheSelectedLibrary_0 = "Couldn't determine the structure of the application which corresponds to the selected library '{0}'.";
    public const string kPatchingIsNotSupported = "Patching is not supported.";
    public const string kApplicationWillNotBeSigned = "Application will not be signed.";
    public const string kPatchingAServerApplication_0 = "Patching a server application '{0}'.";
    public const string kTheSpecifiedExecutable_0_DoesNotMatchTheExecutableDefinedInTheAppBundle_1 = "The specified executable '{0}' does not match the executable defined in the app bundle '{1}'.";
    public const string kInvalidFileExtensionFileExtensionShouldBe_0_Or_1 = "Invalid file extension. File extension should be '{0}' or '{1}'.";
    public const string kCLIHelpFileName = "CLI Help File Name";
    public const string kErrorOccurredWhilePatchingUnityPlayerExecutable_0 = "Error occurred while patching UnityPlayer executable {0}";
    public const string k_0_IsNotAValidWindowsExecutable = "'{0}' is not a valid Windows executable.";
    public const string k_0_IsNotAUnityPlayerExecutableSkipping = "'{0}' is not a UnityPlayer executable, skipping.";
    public const string kFailedToProcess_0_BecauseItContainsUnsupportedArchitecture = "Failed to process '{0}' because it contains unsupported architecture.";
    public const string kFailedToProcess_0_ExecutableBecauseTheCodeSectionIsMissing = "Failed to process '{0}' executable because the code section is missing.";
    public const string kFailedToProcess_0_ExecutableBecauseTheDataSectionIsMissing = "Failed to process '{0}' executable because the data section is missing.";
    public const string kFailedToPatch_0_ExecutableBecauseOfTheMismatchingCodeSectionSize = "Failed to patch '{0}' executable because of the mismatching code section size.";
    public const string kFailedToRemoveSignatureFor_0_BecauseItsCodeSignatureSectionWasNotTheLastSectionInTheBinary = "Failed to remove signature for '{0}' because it's code signature section was not the last section in the binary.";
    public const string k_0_IsAnInvalidMacOSBundleBecauseItDoesntContainAContentsDirectory = "{0} is an invalid macOS bundle because it doesn't contain a 'Contents' directory.";
    public const string kCouldNotFindExecutableAt_0_InsideABundle = "Could not find executable at '{0}' inside a bundle.";
    public const string kFailedToParseMachoOBinary_0_UnrecognizedMagicNumber_1 = "Failed to parse Macho-O binary ('{0}'): unrecognized magic number ({1}).";
    public const string kFailedToSign_0_BecauseItsAlreadySigned = "Failed to sign '{0}' because it's already signed.";
    public const string kCannotSign_0_BecauseItIsLargerThanGB = "Cannot sign '{0}' because it is larger than 2 GB.";
    public const string kCannotSign_0_BecauseItIsNotAValidMachOBinary = "Cannot sign '{0}' because it is not a valid Mach-O binary";
    public const string kCannotSign_0_BecauseItIsNotAMachOBinary = "Cannot sign '{0}' because it is not a Mach-O binary.";
    public const string kFailedToSign_0_BecauseItIsAbitMachOBinaryAndThatIsUnsupported = "Failed to sign '{0}' because it is a 32-bit Mach-O binary and that is unsupported.";
    public const string kUnityPlayerFatMachOLibraryShouldContainSlicesButEncountered_0 = "UnityPlayer Fat Mach-O library should contain 2 slices, but encountered {0}.";
    /// <summary>
    /// Both placeholders take CPU type values that the caller has already converted to strings, in
    /// the order the two slices were encountered.
    /// </summary>
    public const string kUnsupportedFatConfigurationUnityPlayerFatMachOLibraryShouldContainSlicesXAndArmOrXAndXEncounteredSlicesWithCPUTypes_0_And_1 = "Unsupported Fat configuration. UnityPlayer Fat Mach-O library should contain 2 slices: x64 and arm64, or x86 and x64. Encountered slices with CPU types:{0} and {1}";
    public const string kManifest_0_IsMissing = "Manifest '{0}' is missing";
    public const string kCommandFinishedIn_0_Seconds = "Command finished in {0} seconds.";
    public const string kCantExtractMinSdkVersionFrom_0 = "Can't extract minSdkVersion from '{0}'.";
    public const string kKeyAliasPasswordIsPassedAsPlainTextAndFileOnlyOneMethodShouldBeUsed = "Key alias password is passed as plain text and file, only one method should be used.";
    public const string kKeyStorePasswordIsPassedAsPlainTextAndFileOnlyOneMethodShouldBeUsed = "Key store password is passed as plain text and file, only one method should be used.";
    public const string kTheApp_0_UsesHardenedRuntimeAndDoesntContain_1_EntitlementTheAppShouldBeSignedManuallyOtherwiseItWillNotRun = "The app '{0}' uses hardened runtime and doesn't contain '{1}' entitlement. The app should be signed manually, otherwise it will not run.";
    public const string kANewVersionOfTheUnityApplicationPatcherIsNowAvailable = "A new version of the Unity Application Patcher is now available.";
    public const string kPleaseDownloadTheLatestVersion_0_From_1 = "Please download the latest version ({0}) from {1}.";
    public const string kANewerVersionOfTheUnityApplicationPatcherIsAvailable_0 = "A newer version of the Unity Application Patcher is available: {0}";
    public const string kSkipSigning = "Skip Signing";
    public const string kEncounteredANonMachOFile_0_UnderASpecialFolder = "Encountered a non-Mach-O file '{0}' under a special folder.";
    public const string kAnUnknownErrorOccurred = "An unknown error occurred.";
    public const string kSingingOfTheApp_0_HasBeenSkippedTheAppShouldBeSignedManuallyOtherwiseItWillNotRun = "Singing of the app '{0}' has been skipped. The app should be signed manually, otherwise it will not run.";
    public const string kAnErrorOccurredWhileSigningTheApp_0_SigningWasAbortedTheAppShouldBeSignedManuallyOtherwiseItWillNotRun = "An error occurred while signing the app '{0}'. Signing was aborted. The app should be signed manually, otherwise it will not run.";

    /// <summary>
    /// Only formatString is required, and a string converted implicitly gets neither arguments nor
    /// color. An empty list behaves differently from null. It still routes the template through
    /// string.Format, which then throws on any placeholder and turns escaped {{ and }} into single
    /// braces.
    /// </summary>
    public LogString(string formatString,
        List<string> formatArguments = null,
        string hexColor = null)
    {
        FormatString = formatString;

        // Leaving FormatArguments null, rather than creating an empty list, is what lets
        // FormatWithoutColor tell "no arguments" apart and return the template unchanged.
        if (formatArguments != null)
        {
            // Copying the list means the caller's later additions or removals do not change what
            // this message renders. The elements are strings, which are immutable, so copying the
            // list itself fixes the rendered values.
            FormatArguments = new List<string>(formatArguments);
        }

        // Stored as given. One of the kHexColor fields can be passed here, or any other color
        // string.
        HexColor = hexColor;
    }

    /// <summary>
    /// Uses its parameter rather than the stored FormatString, so a caller can render a different
    /// template with this instance's arguments; ToString supplies FormatString itself. Arguments
    /// are applied by position, with element 0 filling {0} and element 1 filling {1}. For example,
    /// the template "Patching '{0}'" with arguments {"game.apk"} returns "Patching 'game.apk'".
    /// </summary>
    public string FormatWithoutColor(string formatString)
    {
        string returnString = formatString;

        if (FormatArguments != null)
        {
            // string.Format throws a FormatException when the template refers to an index at or
            // beyond the argument count, or contains unbalanced braces. Null list elements are
            // written as empty text, and extra unused arguments are ignored.
            returnString = string.Format(returnString, FormatArguments.ToArray());
        }

        return returnString;
    }

    /// <summary>
    /// Layers color markup on top of FormatWithoutColor, so the result suits a display that
    /// interprets &lt;color&gt; tags. FormatWithoutColor gives the same text without the tag.
    /// </summary>
    public string Format(string formatString)
    {
        // Placeholders are filled before wrapping, so the formatted arguments end up inside the
        // tag and string.Format never sees the markup.
        string returnString = FormatWithoutColor(formatString);

        // With a null color the formatted text is returned unchanged, giving the same result as
        // FormatWithoutColor.
        if (HexColor != null)
        {
            // For example, the template "Signing successful" with kHexColorSuccess as the color
            // yields "<color=#00ff00ff>Signing successful</color>". The text inside the tag is not
            // escaped, so any tag-like text in the arguments is placed inside the markup
            // unchanged.
            returnString = "<color=" + HexColor + ">" + returnString + "</color>";
        }

        return returnString;
    }

    /// <summary>
    /// Renders the stored template with its arguments and color. String concatenation,
    /// interpolation and the implicit string conversion therefore all produce the colored form
    /// whenever a color was given.
    /// </summary>
    public override string ToString()
    {
        return Format(FormatString);
    }

    /// <summary>
    /// Eight-digit hex color strings, ready to pass as hexColor. They are static fields rather than
    /// constants, so code that reassigns one changes the color for every LogString built from that
    /// field afterwards. Instances already built keep the string they were given.
    /// </summary>
    public static string kHexColorDefault = "#ffffffff";
    public static string kHexColorSuccess = "#00ff00ff";
    public static string kHexColorWarning = "#ffcc00ff";
    public static string kHexColorError = "#ff0000ff";

    /// <summary>
    /// Lets a bare string or constant be used where a LogString is expected. The result has no
    /// arguments and no color, so it renders as the string itself, including any unfilled
    /// placeholders such as {0}.
    /// </summary>
    public static implicit operator LogString(string formatString)
    {
        return new LogString(formatString);
    }

    /// <summary>
    /// Lets a LogString be used where a string is expected. A null instance maps to null instead of
    /// throwing, so a missing message can flow into string-typed code. A non-null instance converts
    /// through ToString, so colored messages carry their markup into the string.
    /// </summary>
    public static implicit operator string(LogString logString)
    {
        if (logString == null)
        {
            return null;
        }

        // Together with the other conversion, a null string round-trips to null. It becomes a
        // LogString with a null template and no arguments, FormatWithoutColor returns that null
        // unchanged, and no color tag is added.
        return logString.ToString();
    }
}
