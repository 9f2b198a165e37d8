/*
 * Declares the types shared with native code: a struct whose fields marshal as 4-byte integers and
 * ANSI string pointers, and the integer enums its fields and other calls use. Several enums give
 * an existing value a second name.
 */
using System;
using System.Runtime.InteropServices;

namespace HBDotNet
{
    /// <summary>
    /// A C# struct has sequential layout by default, so fields marshal in declared order, and
    /// reordering them changes what native code reads at each offset.
    /// </summary>
    public struct DeviceInfo
    {
        /// int
        [MarshalAsAttribute(UnmanagedType.I4)]
        public int m_nDeviceInfoSize;
        
        /// char*
        [MarshalAsAttribute(UnmanagedType.LPStr)]
        public string m_szDeviceName;
        
        /// eDeviceType
        [MarshalAsAttribute(UnmanagedType.I4)]
        public eDeviceType m_eDeviceType;
        
        /// char*
        [MarshalAsAttribute(UnmanagedType.LPStr)]
        public string m_szInterfaceSignatures;
        
        /// eDeviceFlags
        [MarshalAsAttribute(UnmanagedType.I4)]
        public eDeviceFlags m_dfFlags;
        
        /// char*
        [MarshalAsAttribute(UnmanagedType.LPStr)]
        public string m_szModuleWizardDescription;
        
        /// char*
        [MarshalAsAttribute(UnmanagedType.LPStr)]
        public string m_szWizardFinalText;

    }

    public enum HARDWARE_RC
    {
        hrcFailureRetry = 0,
        hrcFailureAbort = 1,
        hrcSuccess = 2,
    }

    public enum TRC_TYPE
    {
        ttError = 0,
        ttWarning = 1,
        ttDebug = 2,
        /// <summary>
        /// Same value 2 as ttDebug, so the two can't be told apart.
        /// </summary>
        TT_INFO = ttDebug,
    }

    public enum eClientControlAction
    {
        ccaOpenPanel = 0,
        ccaClosePanel = 1,
        ccaExecuteApp = 2,
        ccaMinimize = 3,
        ccaRestore = 4,
        ccaBlankScreen = 5,
        ccaControlFocus = 6,
        ccaUnknown = 7,
    }

    /// <summary>
    /// The values are bits to OR together, so test them with a mask; HasFlag(dfNoFlags) is true for
    /// every value.
    /// </summary>
    [System.Flags]
    public enum eDeviceFlags
    {
        dfNoFlags = 0,
        dfWindowsMessageSupport = 1,
        dfHelpSupported = 2,
        dfHelpNOTSupported = 4,
        dfUseBranotecAboutBox = 8,
        /// <summary>
        /// Shares bit 8 with the line above, so a value holding one also tests as holding the
        /// other.
        /// </summary>
        dfUseDefaultAboutBox = 8,
    }

    public enum eDeviceType
    {
        dtUnknown = 0,
        dtHardware = 1,
        dtSoftware = 2,
        dtLastDeviceType = 3,
    }

    public enum eFocusControl
    {
        fcFocusUp = 0,
        fcFocusDown = 1,
        fcFocusLeft = 2,
        fcFocusRight = 3,
        fcFocusSetValue = 4,
        fcFocusEnter = 5,
    }

    public enum eIOType
    {
        ioUnknown = 0,
        ioInputOnly = 1,
        ioOutputOnly = 2,
        ioInputAndOutput = 3,
        ioLastIO = 4,
        ReadWrite = ioInputAndOutput,
        ReadOnly = ioInputOnly,
    }

    public enum ePropertyType
    {
        ptNumeric = 0,
        ptAlpha = 1,
        ptTime = 2,
        ptTimeSpan = 3,
        ptBoolean = 4,
        ptHouseCode = 5,
        ptUnitCode = 6,
        ptAlphaList = 7,
        ptPath = 8,
        ptFileName = 9,
        ptPathAndFileName = 10,
        ptLastPropertyType = 11,
        TextBox = ptAlpha,
        Number = ptNumeric,
    }

    /// <summary>
    /// Powers of two, so states combine by OR: Alt with Shift is 1 | 4 = 5. The enum lacks Flags,
    /// so ToString prints 5.
    /// </summary>
    public enum eWinMsgKeyStates
    {
        wmksAlt = 1,
        wmksCtl = 2,
        wmksSft = 4,
        wmksPost = 8,
    }

    public enum eWinMsgMouseEvents
    {
        meUnknown = 0,
        meUp = 1,
        meDown = 2,
        meLeft = 3,
        meRight = 4,
        meLeftClick = 5,
        meRightClick = 6,
        meLastMouseEvent = 7,
    }
    public enum eWinMsgType
    {
        wmtUnknown = 0,
        wmtPause = 1,
        wmtKeyStroke = 2,
        wmtSpecialKey = 3,
        wmtLastMessageType = 4,
    }
}
