/*
 * Enumerations of the numeric codes used with Windows Boot Configuration Data (BCD): element type
 * identifiers for each object class, the data-format field packed inside those identifiers, device
 * kinds, and the small integer values that policy-style integer elements accept. Each element
 * identifier is a 32-bit value whose bits 24–27 hold a BcdDataFormats code and whose top nibble is
 * shared by every member of one enum, so an element's value type can be read straight from its
 * number. Every enum carries a GuidAttribute, which fixes the identity the type has when exposed
 * through COM interop.
 */
using System.Runtime.InteropServices;

namespace BCDConstants
{
    /// <summary>
    /// Boot manager element codes all begin with nibble 2; the following digit is the data format,
    /// so 0x24 marks object lists, 0x23 single objects, 0x25 integers, 0x26 booleans, 0x21 devices
    /// and 0x22 strings.
    /// </summary>
    [Guid("48ECC24D-FC20-44A7-B616-710B589CD21B")]
    public enum BcdBootMgrElementTypes
    {
        BcdBootMgrObjectList_DisplayOrder = 0x24000001,
        BcdBootMgrObjectList_BootSequence = 0x24000002,
        BcdBootMgrObject_DefaultObject = 0x23000003,
        /// <summary>
        /// Worked decode: 0x25000004 AND BcdDataFormatMask (0x0f000000) gives 0x05000000, which
        /// equals BcdDataFormatInteger (5 &lt;&lt; 24), so this element holds an integer.
        /// </summary>
        BcdBootMgrInteger_Timeout = 0x25000004,
        BcdBootMgrBoolean_AttemptResume = 0x26000005,
        BcdBootMgrObject_ResumeObject = 0x23000006,
        BcdBootMgrObjectList_ToolsDisplayOrder = 0x24000010,
        BcdBootMgrBoolean_NoErrorDisplay = 0x26000021,
        BcdBootMgrDevice_BcdDevice = 0x21000022,
        BcdBootMgrString_BcdFilePath = 0x22000023,
    }

    /// <summary>
    /// Each format occupies bits 24–27 of an element identifier, which is why the values are
    /// shifted left by 24; compare a format against (element &amp; BcdDataFormatMask), not against
    /// the raw element.
    /// </summary>
    [Guid("D75CC0E7-E57D-44DA-BA82-DE44CAAFF70D")]
    public enum BcdDataFormats
    {
        /// <summary>
        /// Zero means the format bits are clear, which no element code in this file has.
        /// </summary>
        BcdDataFormatUnknown = 0,
        BcdDataFormatDevice = 1 << 24,
        BcdDataFormatString = 2 << 24,
        BcdDataFormatObject = 3 << 24,
        BcdDataFormatObjectList = 4 << 24,
        BcdDataFormatInteger = 5 << 24,
        BcdDataFormatBoolean = 6 << 24,
        BcdDataFormatIntegerList = 7 << 24,
        /// <summary>
        /// The mask covers only bits 24–27, so the top nibble that separates library, application,
        /// device and setup elements never affects the format test; four bits allow formats 0–15,
        /// of which 0–7 are named.
        /// </summary>
        BcdDataFormatMask = 0x0f000000
    }

    /// <summary>
    /// Device-object element codes all begin with nibble 3, and the next digit is again the data
    /// format.
    /// </summary>
    [Guid("8CF31856-D37B-4FD3-80DA-86952054D7A6")]
    public enum BcdDeviceObjectElementTypes
    {
        BcdDeviceInteger_RamdiskImageOffset = 0x35000001,
        BcdDeviceInteger_TftpClientPort = 0x35000002,
        BcdDeviceDevice_SdiDevice = 0x31000003,
        BcdDeviceString_SdiPath = 0x32000004,
        BcdDeviceInteger_RamdiskImageLength = 0x35000005,
        BcdDeviceBoolean_ExportAsCdRamdiskImageOffset = 0x36000006,
        BcdDeviceInteger_TftpBlockSize = 0x35000007,
        BcdDeviceInteger_TftpWindowSize = 0x35000008,
        /// <summary>
        /// Go by the value here: 0x36 puts format 6, Boolean, in bits 24–27, whatever the Integer
        /// in the member name says; the same holds for MulticastTftpFallback below.
        /// </summary>
        BcdDeviceInteger_MulticastEnabled = 0x36000009,
        BcdDeviceInteger_MulticastTftpFallback = 0x3600000a,
    }

    /// <summary>
    /// Members start at 1, so default(BcdDeviceTypes), which is 0, matches no named member.
    /// </summary>
    [Guid("2BB9F28D-F763-488A-BEF4-2229B967531E")]
    public enum BcdDeviceTypes
    {
        BcdDeviceTypeBoot = 1,
        BcdDeviceTypePartition = 2,
        BcdDeviceTypeFile = 3,
        BcdDeviceTypeRamdisk = 4,
        BcdDeviceTypeUnknown = 5,
        BcdDeviceTypeQualifiedPartition = 6,
        BcdDeviceTypeLocate = 7,
        BcdDeviceTypeLocateEx = 8,
    }

    /// <summary>
    /// Library element codes all begin with nibble 1; the group comments follow the format digit,
    /// so 0x11 is device, 0x12 string, 0x14 object list, 0x15 integer, 0x16 boolean and 0x17
    /// integer list.
    /// </summary>
    [Guid("384DA285-55B5-414F-8EC7-165E6ABA2655")]
    public enum BcdLibraryElementTypes
    {
        // Device element.
        BcdLibraryDevice_ApplicationDevice = 0x11000001,
        // String elements
        BcdLibraryString_ApplicationPath = 0x12000002,
        BcdLibraryString_Description = 0x12000004,
        BcdLibraryString_PreferredLocale = 0x12000005,
        // Object list elements
        BcdLibraryObjectList_InheritedObjects = 0x14000006,
        // Integer elements
        BcdLibraryInteger_TruncatePhysicalMemory = 0x15000007,
        // Object list elements
        BcdLibraryObjectList_RecoverySequence = 0x14000008,
        // Boolean elements
        BcdLibraryBoolean_AutoRecoveryEnabled = 0x16000009,
        // Integer list elements
        BcdLibraryIntegerList_BadMemoryList = 0x1700000a,
        /// <summary>
        /// Despite sitting under the integer list heading, 0x16 gives format 6, so this element is
        /// a Boolean.
        /// </summary>
        BcdLibraryBoolean_AllowBadMemoryAccess = 0x1600000b,
        // Integer elements
        BcdLibraryInteger_FirstMegabytePolicy = 0x1500000c,
        BcdLibraryInteger_RelocatePhysicalMemory = 0x1500000d,
        // Boolean elements
        BcdLibraryBoolean_DebuggerEnabled = 0x16000010,
        // Integer elements
        BcdLibraryInteger_DebuggerType = 0x15000011,
        BcdLibraryInteger_SerialDebuggerPortAddress = 0x15000012,
        BcdLibraryInteger_SerialDebuggerPort = 0x15000013,
        BcdLibraryInteger_SerialDebuggerBaudRate = 0x15000014,
        BcdLibraryInteger_1394DebuggerChannel = 0x15000015,
        // String elements
        BcdLibraryString_UsbDebuggerTargetName = 0x12000016,
        // Boolean elements
        BcdLibraryBoolean_DebuggerIgnoreUsermodeExceptions = 0x16000017,
        // Integer elements
        BcdLibraryInteger_DebuggerStartPolicy = 0x15000018,
        // Boolean elements
        BcdLibraryBoolean_EmsEnabled = 0x16000020,
        // Integer elements
        BcdLibraryInteger_EmsPort = 0x15000022,
        BcdLibraryInteger_EmsBaudRate = 0x15000023,
        // String elements
        BcdLibraryString_LoadOptionsString = 0x12000030,
        // Boolean elements
        BcdLibraryBoolean_AttemptNonBcdStart = 0x16000031,
        BcdLibraryBoolean_DisplayAdvancedOptions = 0x16000040,
        BcdLibraryBoolean_DisplayOptionsEdit = 0x16000041,
        // Integer elements
        BcdLibraryInteger_FVEKeyRingAddress = 0x15000042,
        // Boolean elements
        BcdLibraryBoolean_GraphicsModeDisabled = 0x16000046,
        // Integer elements
        BcdLibraryInteger_ConfigAccessPolicy = 0x15000047,
        // Boolean elements
        BcdLibraryBoolean_DisableIntegrityChecks = 0x16000048,
        BcdLibraryBoolean_AllowPrereleaseSignatures = 0x16000049,
        // Integer elements
        BcdLibraryInteger_SiPolicy = 0x1500004b,
    }

    /// <summary>
    /// This enum and the policy-style enums below it start at 0, so an uninitialised value equals
    /// their first member, such as ConfigAccessPolicyDefault here.
    /// </summary>
    [Guid("EC8883F8-90B9-417B-A7A7-4DB599639FE6")]
    public enum BcdLibrary_ConfigAccessPolicy
    {
        ConfigAccessPolicyDefault = 0,
        ConfigAccessPolicyDisallowMmConfig = 1,
    }

    [Guid("515F1C87-65DE-4E4C-953D-0612C9876EDA")]
    public enum BcdLibrary_DebuggerStartPolicy
    {
        DebuggerStartActive = 0,
        DebuggerStartAutoEnable = 1,
        DebuggerStartDisable = 2,
    }

    [Guid("CE902CA0-13A5-48C7-910E-87B399C488B1")]
    public enum BcdLibrary_DebuggerType
    {
        DebuggerSerial = 0,
        Debugger1394 = 1,
        DebuggerUsb = 2
    }

    [Guid("23B9871B-25C4-45D9-8510-62D894C8CD9B")]
    public enum BcdLibrary_FirstMegabytePolicy
    {
        FirstMegabytePolicyUseNone = 0,
        FirstMegabytePolicyUseAll = 1,
        FirstMegabytePolicyUsePrivate = 2,
    }

    [Guid("BF9A555C-5298-4B64-B21F-77D045974D18")]
    public enum BcdLibrary_SiPolicy
    {
        IntegrityServicesDefault = 0,
        IntegrityServicesEnable = 1,
        IntegrityServicesDisable = 2,
    }

    [Guid("A792F002-D701-4C93-968E-F105F827E393")]
    public enum BcdMemDiag_TestMix
    {
        TestMixBasic = 0,
        TestMixExtended = 1,
    }

    [Guid("045979A6-B9D1-4809-B8C9-7FEDF7BE8ABA")]
    public enum BcdMemDiag_TesttoFail
    {
        MemtestStride = 0,
        MemtestMats = 1,
        MemtestInverseCoupling = 2,
        MemtestRandomPattern = 3,
        MemtestCheckerboard = 4,
    }

    [Guid("8D2EEEC8-B78F-40BD-99E8-0BCB8883AFA1")]
    public enum BcdOSLoader_BootStatusPolicy
    {
        BootStatusPolicyDisplayAllFailures = 0,
        BootStatusPolicyIgnoreAllFailures = 1,
        BootStatusPolicyIgnoreShutdownFailures = 2,
        BootStatusPolicyIgnoreBootFailures = 3,
    }

    [Guid("958963FA-10B0-4468-BAEC-F62E5511EADB")]
    public enum BcdOSLoader_BootUxPolicy
    {
        BgPolicyDisabled = 0,
        BgPolicyBasic = 1,
        BgPolicyStandard = 2,
    }

    [Guid("593F0515-0A2B-40F2-AFA5-D25882E744D7")]
    public enum BcdOSLoader_DriverLoadFailurePolicy
    {
        DriverLoadFailurePolicyFatal = 0,
        DriverLoadFailurePolicyUseErrorControl = 1,
    }

    [Guid("593AF3B0-445B-11DB-B0DE-0800200C9A66")]
    public enum BcdOSLoader_HypervisorDebuggerType
    {
        HypervisorDebuggerSerial = 0,
        HypervisorDebugger1394 = 1,
    }

    [Guid("E4D150F0-445A-11DB-B0DE-0800200C9A66")]
    public enum BcdOSLoader_HypervisorLaunchType
    {
        HypervisorLaunchOff = 0,
        HypervisorLaunchAuto = 1,
    }

    [Guid("F2022D3F-E2CF-4C4A-ABDF-2FF23CEB1384")]
    public enum BcdOSLoader_NxPolicy
    {
        NxPolicyOptIn = 0,
        NxPolicyOptOut = 1,
        NxPolicyAlwaysOff = 2,
        NxPolicyAlwaysOn = 3,
    }

    [Guid("3E0B67FA-9545-4D18-94A0-5F8A10DE957E")]
    public enum BcdOSLoader_PAEPolicy
    {
        PaePolicyDefault = 0,
        PaePolicyForceEnable = 1,
        PaePolicyForceDisable = 2,
    }

    [Guid("C7C65422-E94F-47AC-906B-AB655E1BE5DA")]
    public enum BcdOSLoader_SafeBoot
    {
        SafemodeMinimal = 0,
        SafemodeNetwork = 1,
        SafemodeDsRepair = 2,
    }

    [Guid("58535AB6-31DA-43FE-8D87-3DE008476916")]
    public enum BcdOSLoader_TpmBootEntropyPolicy
    {
        TpmBootEntropyPolicyDefault = 0,
        TpmBootEntropyPolicyForceDisable = 1,
        TpmBootEntropyPolicyForceEnable = 2,
    }

    [Guid("BBDF9516-5FD7-46A3-8BAE-C7BBE13191C8")]
    public enum BcdOSLoader_X2APICPolicy
    {
        X2APICPolicyDefault = 0,
        X2APICPolicyDisable = 1,
        X2APICPolicyEnable = 2,
    }

    /// <summary>
    /// Resume application element codes also begin with nibble 2, like the boot manager ones, so
    /// the same top nibble does not identify which of the two enums a code came from.
    /// </summary>
    [Guid("33C36119-64F2-48C0-A867-BD068A78ABCD")]
    public enum BcdResumeElementTypes
    {
        // Device element
        BcdResumeDevice_HiberFileDevice = 0x21000001,
        // String elements
        BcdResumeString_HiberFilePath = 0x22000002,
        // Boolean elements
        BcdResumeBoolean_UseCustomSettings = 0x26000003,
        BcdResumeBoolean_x86PaeMode = 0x26000004,
        // Device element
        BcdResumeDevice_AssociatedOsDevice = 0x21000005,
    }

    /// <summary>
    /// Setup template element codes begin with nibble 4; the format digit still decodes the same
    /// way, for example 0x45 is an integer and 0x42 a string.
    /// </summary>
    [Guid("3DDDE433-7343-4B67-B5E7-F66742892B6B")]
    public enum BcdSetupTemplateElementTypes
    {
        // Integer elements
        BcdSetupInteger_DeviceType = 0x45000001,
        // String elements
        BcdSetupString_ApplicationRelativePath = 0x42000002,
        BcdSetupString_RamdiskDeviceRelativePath = 0x42000003,
        // Boolean elements
        BcdSetupBoolean_OmitOsLoaderElements = 0x46000004,
        BcdSetupBoolean_RecoveryOs = 0x46000010,
    }

    /// <summary>
    /// Members start at 1, so 0 is not a valid member, as with BcdDeviceTypes.
    /// </summary>
    [Guid("58262605-0332-4775-ADE2-233C712AC121")]
    public enum BcdSetup_DeviceType
    {
        DeviceBootPartition = 1,
        DeviceWindowsPartition = 2,
        DeviceRamdiskBootPartition = 3,
        DeviceRamdiskWindowsPartition = 4,
    }
}
