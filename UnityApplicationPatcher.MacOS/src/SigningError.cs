namespace UnityApplicationPatcher.MacOS
{
   public enum SigningErrorType
   {
      Ok,
      InvalidMachO,
      UnsupportedArchitecture,
      SignatureSectionIsNotLast,
      UnsupportedFatCPUType,
      UnsupportedFat,
      UnsupportedEntitlements,
      SigningFailed,
   }

   /// <summary>
   /// The outcome of a Mach-O operation; its message is a LogString constant and its arguments fill
   /// it, as AAPLogger.LogAsync(error.FormatMessage, error.FormatArguments) expects.
   /// </summary>
   public readonly struct SigningError
   {
      public SigningErrorType Error { get; }
      public string FormatMessage { get; }
      public string[] FormatArguments { get; }

      public SigningError(SigningErrorType error, string formatMessage, params string[] formatArguments)
      {
         Error = error;
         FormatMessage = formatMessage;
         FormatArguments = formatArguments;
      }

      public static readonly SigningError Ok = default;

      public static bool operator ==(SigningError a, SigningError b) => a.Error == b.Error;
      public static bool operator !=(SigningError a, SigningError b) => a.Error != b.Error;
      public override bool Equals(object obj) => obj is SigningError other && other == this;
      public override int GetHashCode() => (int)Error;

      public static SigningError InvalidMachO(string path) =>
         new SigningError(SigningErrorType.InvalidMachO, LogString.kCannotSign_0_BecauseItIsNotAValidMachOBinary, path);

      public static SigningError UnsupportedArchitecture(string path) =>
         new SigningError(SigningErrorType.UnsupportedArchitecture, LogString.kFailedToProcess_0_BecauseInContainsUnsupportedArchitectureExpectingLittleEndianbitMachOBinariesOrSlices, path);

      public static SigningError SignatureSectionIsNotLast(string path) =>
         new SigningError(SigningErrorType.SignatureSectionIsNotLast, LogString.kFailedToRemoveSignatureFor_0_BecauseItsCodeSignatureSectionWasNotTheLastSectionInTheBinary, path);

      public static SigningError UnsupportedFatCPUType(uint cpuType1, uint cpuType2) =>
         new SigningError(SigningErrorType.UnsupportedFatCPUType, LogString.kUnsupportedFatConfigurationUnityPlayerFatMachOLibraryShouldContainSlicesXAndArmOrXAndXEncounteredSlicesWithCPUTypes_0_And_1, cpuType1.ToString(), cpuType2.ToString());

      public static SigningError UnsupportedFat(int sliceCount) =>
         new SigningError(SigningErrorType.UnsupportedFat, LogString.kUnityPlayerFatMachOLibraryShouldContainSlicesButEncountered_0, sliceCount.ToString());
   }
}
