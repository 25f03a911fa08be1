/*
 * Wraps the Windows Audio Compression Manager (msacm32) to list installed codecs and their
 * formats, and to fetch the raw wave-format bytes of one chosen format. ACMEnumCodecs and GetWFX
 * reset the shared codecs table and start driver enumeration. acmDriverEnumCallback opens each
 * driver and enumerates its format tags. acmFormatTagEnumCallback builds a PCM reference format
 * from the g_ fields and enumerates that tag's formats, which acmFormatEnumCallback records into
 * codecs and acmTags. All three callbacks find their current entry through codecs.count and the
 * driver's TagCount, so they depend on ACM calling them synchronously and nested in that order.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace AudioConverterLib
{

    /// <summary>
    /// Every member is static except g_wfxOut, so all callers share one codecs table and one set of
    /// g_ fields, and a second enumeration overwrites the first one's state.
    /// </summary>
    internal class cACM
    {

        /// <summary>
        /// Sequential layout of two shorts, two ints and two shorts, the same field order as the
        /// first six WAVEFORMATEX fields without cbSize.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class jstruct
        {
            public short a = 0;
            public short b = 0;
            public int c = 0;
            public int d = 0;
            public short e = 0;
            public short f = 0;
        }

        /// <summary>
        /// Same field layout as jstruct but a value type, so assignment copies it.
        /// </summary>
        public struct bstruct
        {
            public short a;
            public short b;
            public int c;
            public int d;
            public short e;
            public short f;
        }

        /// <summary>
        /// Managed mirror of the ACM format-details record passed to acmFormatEnum and its
        /// callback; it is marshaled by layout, so field order and the fixed szFormat buffer size
        /// must stay as declared.
        /// </summary>
        public struct TACMFORMATDETAILS 
        {
            public int cbStruct;
            public int dwFormatIndex;
            public int dwFormatTag;
            public int fdwSupport;
            /// <summary>
            /// pwfx points at a native wave-format buffer owned by whoever called acmFormatEnum;
            /// cbwfx is its size in bytes.
            /// </summary>
            public IntPtr pwfx;
            public int cbwfx;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szFormat;

            public string getFormat()
            {
                return this.szFormat;
            }
            /// <summary>
            /// FormatHandle keeps the raw pwfx pointer, which only means something while the buffer
            /// behind it is still allocated.
            /// </summary>
            public FormatDetails getFormatDetails()
            {
                return new FormatDetails() { FormatIndex = this.dwFormatIndex, FormatTag = this.dwFormatTag, Support = this.fdwSupport, FormatHandle = this.pwfx, FormatName = this.szFormat };
            }
            /// <summary>
            /// Has no effect; ACM_Format.Initialize calls it.
            /// </summary>
            public int Initialize()
            {
                return 0;
            }
        }

        /// <summary>
        /// Mirror of the ACM format-tag details record filled by acmFormatTagEnum; szFormatTag is
        /// the tag name used as the acmTags key and compared against g_sTag.
        /// </summary>
        public struct TACMFORMATTAGDETAILS
        {
            public int cbStruct;
            public int dwFormatTagIndex;
            public int dwFormatTag;
            public int cbFormatSize;
            public int fdwSupport;
            public int cStandardFormats;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 48)]
            public string szFormatTag;

            public FormatTagDetails getFormatTagDetails()
            {
                return new FormatTagDetails() { FormatTagIndex = this.dwFormatTagIndex, FormatTag = this.dwFormatTag, FormatSize = this.cbFormatSize, Support = this.fdwSupport, StandardFormats = this.cStandardFormats, FormatTagName = this.szFormatTag };
            }
            public int Initialize()
            {
                return 0;
            }
        }

        /// <summary>
        /// Mirror of the ACM driver-details record; cbStruct has to be set before acmDriverDetails
        /// fills it.
        /// </summary>
        public struct TACMDRIVERDETAILS 
        {
            public int cbStruct;
            public int fccType;
            public int fccComp;
            public short wMid;
            public short wPid;
            public int vdwACM;
            public int vdwDriver;
            public int fdwSupport;
            public int cFormatTags;
            public int cFilterTags;
            public int hicon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szShortName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szLongName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szCopyright;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szLicensing;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
            public string szFeatures;


            /// <summary>
            /// Builds a DriverDetails from the native record; Acm stays 0, and fccType, fccComp,
            /// wMid, wPid and vdwACM are not carried over.
            /// </summary>
            public DriverDetails Initialize()
            {
                return new DriverDetails() { Driver = this.vdwDriver, Support = this.fdwSupport, FormatTags = this.cFormatTags, FilterTags = this.cFilterTags, Icon = this.hicon, ShortName = this.szShortName, LongName = this.szLongName, Copyright = this.szCopyright, Licensing = this.szLicensing, Features = this.szFeatures };
            }
        }

        /// <summary>
        /// Stream conversion header whose pointer-valued fields are declared as int, so they hold
        /// 32-bit values.
        /// </summary>
        public struct ACMSTREAMHEADER 
        {
            public int cbStruct;
            public int fdwStatus;
            public int dwUser;
            public int pbSrc;
            public int cbSrcLength;
            public int cbSrcLengthUsed;
            public int dwSrcUser;
            public int pbDst;
            public int cbDstLength;
            public int cbDstLengthUsed;
            public int dwDstUser;
            public int[] dwReservedDriver;

            /// <summary>
            /// dwReservedDriver stays null until this allocates its ten slots.
            /// </summary>
            public void Initialize()
            {
                this.dwReservedDriver = new int[10];
            }
        }

        /// <summary>
        /// WAVEFORMATEX header with no trailing bytes; SelectFormat marshals it into native buffers
        /// and reads cbSize back from the chosen format.
        /// </summary>
        public struct MMWAVEFORMATEX
        {
            public short wFormatTag;
            public short nChannels;
            public int nSamplesPerSec;
            public int nAvgBytesPerSec;
            public short nBlockAlign;
            public short wBitsPerSample;
            public short cbSize;
        }

        /// <summary>
        /// WAVEFORMATEX header followed by a fixed 12-byte extra area that ByValArray marshals
        /// inline.
        /// </summary>
        public struct WAVEFORMATEX
        {
            public short wFormatTag;
            public short nChannels;
            public int nSamplesPerSec;
            public int nAvgBytesPerSec;
            public short nBlockAlign;
            public short wBitsPerSample;
            public short cbSize;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
            public byte[] xBytes;


            /// <summary>
            /// Allocates xBytes at the 12 bytes SizeConst declares, the length the marshaler
            /// expects.
            /// </summary>
            public void Initialize()
            {
                this.xBytes = new byte[12];
            }
        }

        
        /// <summary>
        /// Mirror of the format-chooser record SelectFormat fills: pwfx is the output buffer of
        /// cbwfx bytes, and pwfxEnum together with fdwEnum limits which formats the dialog lists.
        /// </summary>
        public struct TACMFORMATCHOOSE 
        {
            public int cbStruct;
            public int fdwStyle;
            public int hwndOwner;
            public IntPtr pwfx;
            public int cbwfx;
            public string pszTitle;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 48)]
            public string szFormatTag;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szFormat;
            public string pszName;
            public int cchName;
            public cACM.ACM_FORMATENUMF fdwEnum;
            public IntPtr pwfxEnum;
            public int hInstance;
            public string pszTemplateName;
            public int lCustData;
            public int pfnHook;
        } 

        /// <summary>
        /// One enumerated format: detail holds its ACM record, and g_Bytes holds a copy of its
        /// wave-format bytes taken by acmFormatEnumCallback.
        /// </summary>
        public struct ACM_Format 
        {
            public cACM.TACMFORMATDETAILS detail;
            public byte[] wfx;
            public byte[] g_Bytes;

            public void Initialize()
            {
                this.detail.Initialize();
                // Only this method allocates wfx; acmFormatEnumCallback does not fill it.
                this.wfx = new byte[100];
            }
        }

        /// <summary>
        /// One format tag of a driver; after each format callback formats.Length equals
        /// formatcount, e.g. after three formats both are 3.
        /// </summary>
        public struct ACM_FormatTag 
        {
            public cACM.TACMFORMATTAGDETAILS detail;
            public cACM.ACM_Format[] formats;
            public short formatcount;
            public void Initialize()
            {
                this.detail.Initialize();
            }
        }

        /// <summary>
        /// Callback shapes for acmDriverEnum, acmFormatEnum and acmFormatTagEnum; a nonzero return
        /// keeps ACM enumerating, and zero stops it.
        /// </summary>
        private delegate int cbdel_acmDriverEnumCallback(int haid, int dwInstance, int fdwSupport);

        private delegate int cbdel_acmFormatEnumCallback(int had, ref cACM.TACMFORMATDETAILS pafd, int dwInstance, int fdwSupport);

        private delegate int cbdel_acmFormatTagEnumCallback(int haid, ref cACM.TACMFORMATTAGDETAILS pafd, int dwInstance, int fdwSupport);
        

        /// <summary>
        /// One driver: haid is the id ACM enumerates, handle is the opened driver, and Tags holds
        /// its format tags, of which TagCount are complete.
        /// </summary>
        public struct ACM_Driver 
        {
            public int haid;
            /// <summary>
            /// acmDriverEnumCallback closes this handle before returning, so it is only usable
            /// while that driver's tags are enumerated.
            /// </summary>
            public int handle;
            public cACM.TACMDRIVERDETAILS detail;
            public cACM.ACM_FormatTag[] Tags;
            public short TagCount;
            public void Initialize()
            {
                this.detail.Initialize();
            }
        }

        /// <summary>
        /// drivers keeps one spare slot past count, because the callbacks write the driver being
        /// enumerated at index count; after each driver drivers.Length is count + 1.
        /// </summary>
        public struct ACM_Codecs 
        {
            public cACM.ACM_Driver[] drivers;
            public short count;
        }

        public struct FormatTagDetails 
        {
            public int FormatTagIndex;
            public int FormatTag;
            public int FormatSize;
            public int Support;
            public int StandardFormats;
            public string FormatTagName;

            public string Initialize()
            {
                return this.FormatTagName;
            }
        }

        public struct DriverDetails 
        {
            public int Acm;
            public int Driver;
            public int Support;
            public int FormatTags;
            public int FilterTags;
            public int Icon;
            public string ShortName;
            public string LongName;
            public string Copyright;
            public string Licensing;
            public string Features;
        }

        public struct FormatDetails 
        {
            public int FormatIndex;
            public int FormatTag;
            public int Support;
            public IntPtr FormatHandle;
            public string FormatName;


            public string Initialize()
            {
                return this.FormatName;
            }
        }

        /// <summary>
        /// Shared table the three enumeration callbacks write into; GetWFX and ACMEnumCodecs reset
        /// it before each enumeration.
        /// </summary>
        public static cACM.ACM_Codecs codecs;

        /// <summary>
        /// Flags passed to acmFormatEnum for every tag; the default CONVERT lists only formats the
        /// reference format in l_udtWFX can be converted to.
        /// </summary>
        private static cACM.ACM_FORMATENUMF l_ACMFormat = cACM.ACM_FORMATENUMF.ACM_FORMATENUMF_CONVERT;

        /// <summary>
        /// Reference format rebuilt from the g_ fields for each tag and copied into the native
        /// buffer given to acmFormatEnum.
        /// </summary>
        private static cACM.WAVEFORMATEX l_udtWFX = default(cACM.WAVEFORMATEX);

        /// <summary>
        /// Byte size of the output buffer SelectFormat hands to acmFormatChoose.
        /// </summary>
        private const int WFXSize = 131072;

        /// <summary>
        /// Wave-format bytes left by GetWFX or SelectFormat, allocated one byte longer than the
        /// format, so the last byte stays zero.
        /// </summary>
        public static byte[] g_Bytes;
        public static int g_lSize = 0;
        /// <summary>
        /// Names GetWFX searches for; the format callback compares against them only when both are
        /// non-empty, and ACMEnumCodecs leaves them as the last GetWFX call set them.
        /// </summary>
        private static string g_sTag;
        private static string g_sFormat;
        /// <summary>
        /// Inputs for the reference format that acmFormatTagEnumCallback reads for each tag, so
        /// they must be set before enumerating; left at zero, the reference has zero rate, channels
        /// and bits.
        /// </summary>
        public static int g_nSamplesPerSec;
        public static short g_nChannels;
        public static int g_wBitsPerSample;
        public static int g_wFormatTag;
        public static int g_nBlockAlign;
        public static int g_nAvgBytesPerSec;
        public static int g_eTagMode;
        public static string g_sRetNameTag;
        public static int g_lRetTag = 0;
        /// <summary>
        /// Set by acmFormatEnumCallback on the first match; GetWFX clears it first, and once it is
        /// true later matches are ignored.
        /// </summary>
        public static bool g_bFouned = false;

        /// <summary>
        /// Maps each tag name to its format names for every enumerated format; only ACMEnumCodecs
        /// clears it, so a GetWFX run appends to the existing lists.
        /// </summary>
        public static Dictionary<string, List<string>> acmTags = new Dictionary<string, List<string>>();

        public cACM.WAVEFORMATEX g_wfxOut;

        /// <summary>
        /// Values from the ACM and multimedia headers, passed to native calls or compared with
        /// their results.
        /// </summary>
        private enum ACM_CALLBACKS
        {
            CALLBACK_NULL,
            CALLBACK_EVENT = 327680,
            CALLBACK_WINDOW = 65536,
            CALLBACK_THREAD = 131072,
            CALLBACK_TYPEMASK = 458752,
            CALLBACK_FUNCTION = 196608
        }
        private enum ACM_DRIVERDETAILS
        {
            ACMDRIVERDETAILS_SUPPORTF_ASYNC = 16,
            ACMDRIVERDETAILS_SUPPORTF_CODEC = 1,
            ACMDRIVERDETAILS_SUPPORTF_LOCAL = 1073741824,
            ACMDRIVERDETAILS_SUPPORTF_FILTER = 4,
            ACMDRIVERDETAILS_SUPPORTF_HARDWARE = 8,
            ACMDRIVERDETAILS_SUPPORTF_CONVERTER = 2
        }

        private enum ACM_ERRORS
        {
            ACMERR_BUSY = 513,
            ACMERR_CANCELED = 515,
            ACMERR_UNPREPARED = 514,
            ACMERR_NOTPOSSIBLE = 512
        }

        private enum ACM_FCCTYPE
        {
            ACMDRIVERDETAILS_FCCTYPE_AUDIOCODEC = 1635083363,
            ACMDRIVERDETAILS_FCCCOMP_UNDEFINED = 0
        }

        /// <summary>
        /// Combinable flags; ACMFormat chooses which ones reach acmFormatEnum.
        /// </summary>
        public enum ACM_FORMATENUMF
        {
            ACM_FORMATENUMF_ALL = 0,
            ACM_FORMATENUMF_WFORMATTAG = 65536,
            ACM_FORMATENUMF_NCHANNELS = 131072,
            ACM_FORMATENUMF_NSAMPLESPERSEC = 262144,
            ACM_FORMATENUMF_WBITSPERSAMPLE = 524288,
            ACM_FORMATENUMF_CONVERT = 1048576,
            ACM_FORMATENUMF_SUGGEST = 2097152,
            ACM_FORMATENUMF_HARDWARE = 4194304,
            ACM_FORMATENUMF_INPUT = 8388608,
            ACM_FORMATENUMF_OUTPUT = 16777216
        }

        private enum ACM_FORMATTAGDETAILS
        {
            ACM_FORMATTAGDETAILSF_INDEX,
            ACM_FORMATTAGDETAILSF_FORMATTAG,
            ACM_FORMATTAGDETAILSF_LARGESTSIZE,
            ACM_FORMATTAGDETAILSF_QUERYMASK = 15
        }

        /// <summary>
        /// Of these, only ACM_METRIC_MAX_SIZE_FORMAT is used, to size the format buffer for each
        /// driver.
        /// </summary>
        private enum ACM_METRICS
        {
            ACM_METRIC_COUNT_DRIVERS = 1,
            ACM_METRIC_COUNT_CODECS,
            ACM_METRIC_COUNT_CONVERTERS,
            ACM_METRIC_COUNT_FILTERS,
            ACM_METRIC_COUNT_DISABLED,
            ACM_METRIC_COUNT_HARDWARE,
            ACM_METRIC_COUNT_LOCAL_DRIVERS = 20,
            ACM_METRIC_COUNT_LOCAL_CODECS,
            ACM_METRIC_COUNT_LOCAL_CONVERTERS,
            ACM_METRIC_COUNT_LOCAL_FILTERS,
            ACM_METRIC_COUNT_LOCAL_DISABLED,
            ACM_METRIC_HARDWARE_WAVE_INPUT = 30,
            ACM_METRIC_HARDWARE_WAVE_OUTPUT,
            ACM_METRIC_MAX_SIZE_FORMAT = 50,
            ACM_METRIC_MAX_SIZE_FILTER,
            ACM_METRIC_DRIVER_SUPPORT = 100,
            ACM_METRIC_DRIVER_PRIORITY
        }

        private enum ACM_STATUS
        {
            MM_STREAM_OPEN = 980,
            MM_STREAM_CLOSE,
            MM_STREAM_DONE,
            MM_STREAM_ERROR
        }

        private enum ACM_STREAMCONVERTF
        {
            ACM_STREAMCONVERTF_BLOCKALIGN = 4,
            ACM_STREAMCONVERTF_START = 16,
            ACM_STREAMCONVERTF_END = 32
        }

        private enum ACM_STREAMHEADER_STATUSF
        {
            ACMSTREAMHEADER_STATUSF_DONE = 65536,
            ACMSTREAMHEADER_STATUSF_PREPARED = 131072,
            ACMSTREAMHEADER_STATUSF_INQUEUE = 1048576
        }

        private enum ACM_STREAMOPENF
        {
            ACM_STREAMOPENF_QUERY = 1,
            ACM_STREAMOPENF_ASYNC = 2,
            ACM_STREAMOPENF_NONREALTIME = 4
        }

        private enum ACM_STREAMSIZEF
        {
            ACM_STREAMSIZEF_DESTINATION = 1,
            ACM_STREAMSIZEF_SOURCE = 0,
            ACM_STREAMSIZEF_QUERYMASK = 15
        }

        private enum ACM_WAVE_FORMAT
        {
            WAVE_FORMAT_UNKNOWN = 0,
            WAVE_FORMAT_PCM = 1,
            WAVE_FORMAT_MPEGLAYER3 = 85
        }

        /// <summary>
        /// Zero is MMSYSERR_NOERROR, the success value every == 0 and != 0 result check in this
        /// class tests for.
        /// </summary>
        private enum MMSYS_ERRORS
        {
            MMSYSERR_NOERROR,
            MMSYSERR_ERROR,
            MMSYSERR_BADDEVICEID,
            MMSYSERR_NOTENABLED,
            MMSYSERR_ALLOCATED,
            MMSYSERR_INVALHANDLE,
            MMSYSERR_NODRIVER,
            MMSYSERR_NOMEM,
            MMSYSERR_NOTSUPPORTED,
            MMSYSERR_BADERRNUM,
            MMSYSERR_INVALFLAG,
            MMSYSERR_INVALPARAM,
            MMSYSERR_HANDLEBUSY,
            MMSYSERR_INVALIDALIAS,
            MMSYSERR_BADDB,
            MMSYSERR_KEYNOTFOUND,
            MMSYSERR_READERROR,
            MMSYSERR_WRITEERROR,
            MMSYSERR_DELETEERROR,
            MMSYSERR_VALNOTFOUND,
            MMSYSERR_NODRIVERCB
        }

 
        /// <summary>
        /// Native ACM entry points; handles are passed as int, so they carry 32-bit values.
        /// </summary>
        [DllImport("msacm32", EntryPoint = "acmStreamPrepareHeader")]
        private static extern int acmStreamPrepareHeader(int has, ref cACM.ACMSTREAMHEADER pash, int fdwPrepare);

        [DllImport("msacm32", EntryPoint = "acmStreamUnprepareHeader")]
        private static extern int acmStreamUnprepareHeader(int has, ref cACM.ACMSTREAMHEADER pash, int fdwUnprepare);

        [DllImport("msacm32", EntryPoint = "acmStreamOpen")]
        private static extern int acmStreamOpen(ref int phas, int had, ref long pwfxSrc, ref long pwfxDst, int pwfltr, int dwCallback, int dwInstance, int fdwOpen);

        [DllImport("msacm32", EntryPoint = "acmStreamSize")]
        private static extern int acmStreamSize(int has, int cbInput, ref int pdwOutputBytes, int fdwSize);

        [DllImport("msacm32", EntryPoint = "acmStreamConvert")]
        private static extern int acmStreamConvert(int has, ref cACM.ACMSTREAMHEADER pash, int fdwConvert);

        [DllImport("msacm32.dll", EntryPoint = "acmStreamReset")]
        private static extern int acmStreamReset(int has, int fdwReset);

        [DllImport("msacm32", EntryPoint = "acmStreamClose")]
        private static extern int acmStreamClose(int has, int fdwClose);

        [DllImport("msacm32", EntryPoint = "acmMetrics")]
        private static extern int acmMetrics(int hao, short uMetric, ref long pMetric);

        /// <summary>
        /// Calls fnCallback once for each installed driver before it returns.
        /// </summary>
        [DllImport("msacm32", EntryPoint = "acmDriverEnum")]
        private static extern int acmDriverEnum(cACM.cbdel_acmDriverEnumCallback fnCallback, IntPtr dwInstance, int fdwEnum);

        [DllImport("msacm32", EntryPoint = "acmDriverDetails")]
        private static extern int acmDriverDetails(int hadid, ref cACM.TACMDRIVERDETAILS padd, int fdwDetails);

        [DllImport("msacm32", EntryPoint = "acmDriverOpen")]
        private static extern int acmDriverOpen(ref int phad, int hadid, int fdwOpen);

        [DllImport("msacm32", EntryPoint = "acmDriverClose")]
        private static extern int acmDriverClose(int had, int fdwClose);

        /// <summary>
        /// dwInstance is handed back to the callback unchanged; acmFormatTagEnumCallback uses it to
        /// carry the format code of the tag being listed.
        /// </summary>
        [DllImport("msacm32", EntryPoint = "acmFormatEnum")]
        private static extern int acmFormatEnum(int had, ref cACM.TACMFORMATDETAILS pafd, cACM.cbdel_acmFormatEnumCallback fnCallback, int dwInstance, cACM.ACM_FORMATENUMF fdwEnum);

        [DllImport("msacm32", EntryPoint = "acmFormatTagDetails")]
        private static extern int acmFormatTagDetails(int had, ref cACM.TACMFORMATTAGDETAILS paftd, int fdwDetails);

        [DllImport("msacm32.dll", EntryPoint = "acmFormatDetails")]
        private static extern int acmFormatDetails(int had, ref cACM.TACMFORMATDETAILS pafd, int fdwDetails);

        [DllImport("msacm32.dll", EntryPoint = "acmFormatTagEnum")]
        private static extern int acmFormatTagEnum(int had, ref cACM.TACMFORMATTAGDETAILS pafd, cACM.cbdel_acmFormatTagEnumCallback fnCallback, IntPtr dwInstance, int fdwEnum);

        /// <summary>
        /// Shows the format chooser dialog and returns 0 when the user picks a format.
        /// </summary>
        [DllImport("msacm32", EntryPoint = "acmFormatChoose")]
        public static extern int acmFormatChoose(ref cACM.TACMFORMATCHOOSE pfmtc);

 
        /// <summary>
        /// Set this before ACMEnumCodecs or GetWFX to change which formats get recorded.
        /// </summary>
        public static cACM.ACM_FORMATENUMF ACMFormat
        {
            get
            {
                return cACM.l_ACMFormat;
            }
            set
            {
                cACM.l_ACMFormat = value;
            }
        }


        /// <summary>
        /// Looks through every driver's formats for a tag named sTag holding a format named
        /// sFormat, and copies the first match into g_Bytes. It returns true only when driver
        /// enumeration succeeded and a match was found; an empty name turns matching off, so the
        /// result is then false.
        /// </summary>
        public static bool GetWFX(string sTag, string sFormat)
        {
            // Resets the table to one empty slot, so the driver callback starts writing at index
            // 0.
            cACM.codecs.drivers = new cACM.ACM_Driver[1];
            cACM.codecs.count = 0;

            g_sTag = sTag;
            g_sFormat = sFormat;
            g_bFouned = false;

            cACM.cbdel_acmDriverEnumCallback cbdel_acmDriverEnumCallback = new cACM.cbdel_acmDriverEnumCallback(cACM.acmDriverEnumCallback);
            if (cACM.acmDriverEnum(cbdel_acmDriverEnumCallback, IntPtr.Zero, 0) == 0 && g_bFouned)
            {
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Rebuilds codecs and acmTags from all installed drivers; it returns true when driver
        /// enumeration reports success, even if single drivers failed to open.
        /// </summary>
        public static bool ACMEnumCodecs()
        {
            acmTags.Clear();
            cACM.cbdel_acmDriverEnumCallback cbdel_acmDriverEnumCallback = new cACM.cbdel_acmDriverEnumCallback(cACM.acmDriverEnumCallback);
            cACM.codecs.drivers = new cACM.ACM_Driver[1];
            cACM.codecs.count = 0;
            if (cACM.acmDriverEnum(cbdel_acmDriverEnumCallback, IntPtr.Zero, 0) == 0)
            {
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Records one driver at index codecs.count, opens it to walk its tags, then advances count
        /// and grows drivers so a free slot remains. It always returns 1, so a failing driver does
        /// not stop enumeration and still takes a slot.
        /// </summary>
        public static int acmDriverEnumCallback(int haid, int dwInstance, int fdwSupport)
        {
             int hadl = 0;
            int ret;
            cACM.TACMDRIVERDETAILS dd;
             dd = default(cACM.TACMDRIVERDETAILS);
            cACM.TACMFORMATTAGDETAILS eAFTD;
             eAFTD = default(cACM.TACMFORMATTAGDETAILS);
             cACM.cbdel_acmFormatTagEnumCallback cbdel_acmFormatTagEnumCallback = new cACM.cbdel_acmFormatTagEnumCallback(cACM.acmFormatTagEnumCallback);
            dd.cbStruct = dd.cbStruct+Marshal.SizeOf(dd) + 1;
            ret = acmDriverDetails(haid, ref dd, 0);
            // On failure the slot keeps a default haid and detail but is still counted below.
            if (ret == 0)
            {
                cACM.codecs.drivers[cACM.codecs.count].haid = haid;
                cACM.codecs.drivers[cACM.codecs.count].detail = dd;
            }

            // The tag and format callbacks need an open handle and reach it through
            // codecs.drivers[count].handle.
            ret = acmDriverOpen(ref hadl, haid, 0);
            if (ret == 0)
            {
                cACM.codecs.drivers[cACM.codecs.count].handle = hadl;
                eAFTD.cbStruct = Marshal.SizeOf(eAFTD);
                ret = acmFormatTagEnum(hadl, ref eAFTD, cbdel_acmFormatTagEnumCallback, IntPtr.Zero, 0);
                // Closed as soon as its tags are enumerated, so the stored handle is no longer
                // valid afterwards.
                acmDriverClose(hadl, 0);
            }
            // Convert.ToInt16 throws OverflowException if count would pass 32767.
            cACM.codecs.count = Convert.ToInt16(cACM.codecs.count + 1);
            var oldDrivers = cACM.codecs.drivers;
            
            // Example: with count now 2 and an old length of 2, the new array has 3 slots and
            // copies Math.Min(3, 2) = 2 entries, leaving index 2 free for the next driver.
            cACM.codecs.drivers = new cACM.ACM_Driver[cACM.codecs.count+1];
            if (oldDrivers != null) Array.Copy(oldDrivers, cACM.codecs.drivers, Math.Min(cACM.codecs.count+1, oldDrivers.Length));

                     return 1;
        }

        /// <summary>
        /// Generic wrapper that casts Marshal.PtrToStructure's result to T.
        /// </summary>
        public static T PtrToStructure<T>(IntPtr pointer)
        {
            return (T)Marshal.PtrToStructure(pointer, typeof(T));
        }

                /// <summary>
                /// Records one format of the current tag. Formats whose tag differs from dwInstance
                /// are skipped, returning 1 so enumeration goes on.
                /// </summary>
                public static int acmFormatEnumCallback(int had, ref cACM.TACMFORMATDETAILS pafd, int dwInstance, int fdwSupport)
        {
            if (pafd.getFormatDetails().FormatTag != dwInstance)
            {
                return 1;
            }
            // driver is a copy of the struct, but its Tags array is shared with codecs, so the ref
            // below writes straight into the tag slot acmFormatTagEnumCallback just added at
            // TagCount.
            cACM.ACM_Driver driver = cACM.codecs.drivers[cACM.codecs.count];
            ref cACM.ACM_FormatTag tag = ref driver.Tags[driver.TagCount];
            
            // Grows formats by one and copies the existing entries, making index formatcount free
            // for this format.
            var oldFormats = tag.formats;
            tag.formats = new cACM.ACM_Format[tag.formatcount + 1];
            if (oldFormats != null) Array.Copy(oldFormats, tag.formats, Math.Min(tag.formatcount + 1, oldFormats.Length));

            tag.formats[tag.formatcount].detail = pafd;
            // Each callback adds an entry, so a format seen in two runs appears twice in its list.
            if (!acmTags.ContainsKey(tag.detail.szFormatTag)) acmTags.Add(tag.detail.szFormatTag, new List<string>());
            acmTags[tag.detail.szFormatTag].Add(pafd.szFormat);
                // & evaluates both sides; either name being empty turns the search off.
                if (g_sTag != "" & g_sFormat != "")
                {
                if (tag.detail.szFormatTag == g_sTag && !g_bFouned)
                {
                    if (pafd.szFormat == g_sFormat)
                    {
                        // The bytes are copied now because the buffer behind pwfx is freed when
                        // acmFormatEnum returns.
                        g_Bytes = new byte[pafd.cbwfx + 1];
                        Marshal.Copy(pafd.pwfx, g_Bytes, 0, pafd.cbwfx);
                        g_bFouned = true;
                    }
                }

                }

            ref cACM.ACM_Format format = ref tag.formats[tag.formatcount];
            format.detail = pafd;
            format.detail.szFormat = pafd.szFormat;
            g_lSize = pafd.cbwfx;
            // The array is cbwfx + 1 bytes long, and only the first cbwfx are filled.
            format.g_Bytes = new byte[pafd.cbwfx + 1];
            Marshal.Copy(pafd.pwfx, format.g_Bytes, 0, pafd.cbwfx);
            // Advancing formatcount last keeps formats.Length equal to formatcount.
            tag.formatcount = Convert.ToInt16(tag.formatcount + 1);

            return 1;
        }

        /// <summary>
        /// Adds the current tag at index TagCount of the current driver, then enumerates its
        /// formats against a PCM reference format built from the g_ fields. TagCount advances only
        /// when acmFormatEnum succeeds; otherwise returning 0 stops tag enumeration, and the added
        /// slot stays past TagCount.
        /// </summary>
        public static int acmFormatTagEnumCallback(int haid, ref cACM.TACMFORMATTAGDETAILS pafd, int dwInstance, int fdwSupport)
        {
            cACM.TACMFORMATDETAILS eDCoder;
            eDCoder = default(cACM.TACMFORMATDETAILS);
            int Ret;
            long udtWFXsize = 0;
          

            // Grows Tags to TagCount + 1 and copies the old entries, so the new tag lands in the
            // last slot.
            var oldTags = cACM.codecs.drivers[cACM.codecs.count].Tags;
            cACM.codecs.drivers[cACM.codecs.count].Tags = new cACM.ACM_FormatTag[cACM.codecs.drivers[cACM.codecs.count].TagCount + 1];
            if (oldTags != null) Array.Copy(oldTags, cACM.codecs.drivers[cACM.codecs.count].Tags, Math.Min(cACM.codecs.drivers[cACM.codecs.count].TagCount + 1, oldTags.Length));
            cACM.codecs.drivers[cACM.codecs.count].Tags[cACM.codecs.drivers[cACM.codecs.count].TagCount].detail = pafd;

            cACM.l_udtWFX.wFormatTag = Convert.ToInt16(cACM.g_wFormatTag);
            cACM.l_udtWFX.nSamplesPerSec = cACM.g_nSamplesPerSec;
            cACM.l_udtWFX.nChannels = cACM.g_nChannels;
            cACM.l_udtWFX.wBitsPerSample = Convert.ToInt16(cACM.g_wBitsPerSample);
            // Block align is channels times bytes per sample: 2 channels at 16 bits give 2 * 2 =
            // 4, and at 44100 Hz nAvgBytesPerSec is 44100 * 4 = 176400. A bit depth that is not a
            // multiple of 8 gives a fraction, which Convert.ToInt16 rounds.
            cACM.l_udtWFX.nBlockAlign = Convert.ToInt16(cACM.l_udtWFX.nChannels * (cACM.l_udtWFX.wBitsPerSample / 8d));
            cACM.l_udtWFX.nAvgBytesPerSec = cACM.l_udtWFX.nSamplesPerSec * cACM.l_udtWFX.nBlockAlign;
            
            // Asks the driver for its largest format size, so the buffer can hold any of its
            // formats.
            Ret = cACM.acmMetrics(cACM.codecs.drivers[cACM.codecs.count].handle, Convert.ToInt16(cACM.ACM_METRICS.ACM_METRIC_MAX_SIZE_FORMAT), ref udtWFXsize);
            // The buffer takes the larger of that size and the managed struct's size, plus one
            // byte, so the reference format always fits.
            IntPtr pudtWFX = Marshal.AllocHGlobal(Convert.ToInt32(Math.Max(udtWFXsize, Marshal.SizeOf(cACM.l_udtWFX)) + 1L));
            Marshal.StructureToPtr<cACM.WAVEFORMATEX>(cACM.l_udtWFX, pudtWFX, false);

            eDCoder.cbStruct = Marshal.SizeOf(eDCoder);
            // dwFormatTag is always PCM here; the tag being listed travels in dwInstance instead,
            // and the format callback filters on it.
            eDCoder.dwFormatTag = Convert.ToInt32(cACM.ACM_WAVE_FORMAT.WAVE_FORMAT_PCM);
            // cbwfx reports the driver's maximum size, which can be smaller than the buffer
            // actually allocated.
            eDCoder.cbwfx = Convert.ToInt32(udtWFXsize);
            eDCoder.fdwSupport = 0;
            eDCoder.pwfx = pudtWFX;

            cACM.cbdel_acmFormatEnumCallback cbdela = new cACM.cbdel_acmFormatEnumCallback(acmFormatEnumCallback);

            Ret = acmFormatEnum(cACM.codecs.drivers[cACM.codecs.count].handle, ref eDCoder, cbdela, pafd.dwFormatTag, cACM.ACMFormat);
            // Freed after enumeration, which is why the format callback copies bytes out while it
            // runs.
            Marshal.FreeHGlobal(pudtWFX);
            if (Ret != 0) return 0;
            cACM.codecs.drivers[cACM.codecs.count].TagCount = Convert.ToInt16(cACM.codecs.drivers[cACM.codecs.count].TagCount + 1);

            return 1;
        }

        /// <summary>
        /// Shows the ACM format chooser seeded with a PCM format and, on success, copies the chosen
        /// format into g_Bytes and g_lSize. It returns 0 on success and -1 for any other result,
        /// including a cancelled dialog.
        /// </summary>
        public static int SelectFormat(int samplerate,  short channels, short bitspersample, int hwndOwner = 0, string Title = "WAV Format")
        {
            MMWAVEFORMATEX mmwavefx;
            mmwavefx = default(MMWAVEFORMATEX);
            TACMFORMATCHOOSE choose;
            choose = default(TACMFORMATCHOOSE);
            // Zero arguments fall back to 44100 Hz, 2 channels and 16 bits.
            if (samplerate == 0) samplerate = 44100;
            if (channels == 0) channels = 2;
            if (bitspersample == 0) bitspersample = 16;
            mmwavefx.nSamplesPerSec = samplerate;
            mmwavefx.nChannels = channels;
            mmwavefx.wBitsPerSample = bitspersample;
            mmwavefx.wFormatTag = Convert.ToInt16(cACM.ACM_WAVE_FORMAT.WAVE_FORMAT_PCM);
            mmwavefx.nBlockAlign =Convert.ToInt16(mmwavefx.nChannels * (mmwavefx.wBitsPerSample / 8d));
            mmwavefx.nAvgBytesPerSec = mmwavefx.nSamplesPerSec * mmwavefx.nBlockAlign;
            IntPtr f;
            IntPtr s;
            // f is the source format that filters the list; s is the large output buffer the
            // dialog writes the chosen format into, seeded with the same PCM format.
            f = Marshal.AllocHGlobal(Marshal.SizeOf(mmwavefx));
            s = Marshal.AllocHGlobal(WFXSize);
            Marshal.StructureToPtr<cACM.MMWAVEFORMATEX>(mmwavefx, f, false);
            Marshal.StructureToPtr<cACM.MMWAVEFORMATEX>(mmwavefx, s, false);
            choose.cbStruct = Marshal.SizeOf(choose);
            choose.hwndOwner = hwndOwner;
            choose.pwfx = s;
            choose.cbwfx = WFXSize;
            choose.pwfxEnum = f;
            // CONVERT limits the list to formats reachable from the format in pwfxEnum.
            choose.fdwEnum = cACM.ACM_FORMATENUMF.ACM_FORMATENUMF_CONVERT;
            choose.pszTitle = Title;
            int chooseResult = cACM.acmFormatChoose(ref choose);
            if (chooseResult == 0)
            {
                // 18 is the byte size of the fixed WAVEFORMATEX header (2+2+4+4+2+2+2), and cbSize
                // counts the extra bytes after it, so a format with cbSize 12 gives 30.
                g_lSize = 18 + cACM.PtrToStructure<cACM.MMWAVEFORMATEX>(s).cbSize;
                g_Bytes = new byte[g_lSize + 1];
                Marshal.Copy(s, g_Bytes, 0, g_lSize);
            }
            // Both buffers are freed on every path, after the bytes have been copied out.
            Marshal.FreeHGlobal(f);
            Marshal.FreeHGlobal(s);
            if (chooseResult == 0) return 0; else return -1;
        }

    }

}
