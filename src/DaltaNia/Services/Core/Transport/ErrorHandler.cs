/*
 * Maps numeric error codes to English messages and builds ProcessResult values from them.
 * ErrorList is the single lookup table. The ErrorCode and ErrorType enums supply named codes whose
 * values are keys in it, and each MakeErrorResult overload casts to int and funnels into the int
 * version. Callers such as MService.ProcessResult use it to stamp a result with a code and message
 * before adjusting it.
 */
using System;
using System.Collections.Generic;
using DaltaNia.Services.Core.Common;

namespace DaltaNia.Services.Core.Transport
{
    internal static class ErrorHandler
    {
        /// <summary>
        /// Each member's value is also a key in ErrorList: Unknown is 0x00ffffff and TransportError
        /// is 0x0000100a, the connection-failure entry.
        /// </summary>
        public enum ErrorCode
        {
            Unknown = 0x00ffffff,
            TransportError = 0x0000100a,
        }

        /// <summary>
        /// Keys are grouped by area and written in hex. The initializer calls Add for each pair, so
        /// a repeated key would throw when the class is first used, and new codes must be unique.
        /// Code 0 maps to an empty string but never yields a filled error result.
        /// </summary>
        public static readonly Dictionary<int, string> ErrorList = new Dictionary<int, string>()
        {
            { 0, "" },
            { 0x00ffffff, "Unknown Error Type" },

            { 0x00000001, "Http Request Error." },
            { 0x00000002, "Network Invalid." },
            { 0x00001008, "Exception Error." },
            { 0x00001009, "DNS or Response Parse Error." },
            { 0x0000100a, "Network Connection Failed or Incorrect Response Content Type." },

            { 0x00008000, "Tampered Data." },
            { 0x00008001, "Invalid Sign: Incorrect DateTime or Tampered Data." },

            { 0x000026fb, "[Anti-Addiction] cancel certification." },
            { 0x00002705, "[Sharing] cancel sharing." },
            { 0x0000270f, "[Payment] cancel payment." },

            { 0x00002000, "[GoogleAd] parameter error." },
            { 0x00002001, "[GoogleAd] ad not filled." },
            { 0x00002002, "[GoogleAd] url load failed." },

            { 0x00000064, "[Initialize] init error." },
            { 0x00000065, "[Initialize] parameter error." },
            { 0x00000078, "[Initialize] app key not found." },

            { 0x0000015e, "[Payment] invalid store." },
            { 0x0000015f, "[Payment] bad arguments for store." },
            { 0x00000160, "[Payment] store information not found." },
            { 0x00000162, "[Payment] payment service not active." },
            { 0x00000168, "[Payment] payment callback error." },
            { 0x00000169, "[Payment] invalid app." },
            { 0x0000016a, "[Payment] invalid app public key." },
            { 0x0000016b, "[Payment] invalid payment callback id." },
            { 0x00000172, "[Payment] create product failed." },
            { 0x00000173, "[Payment] product purchase error." },
            { 0x00000174, "[Payment] product information not found." },
            { 0x00000175, "[Payment] invalid session." },
            { 0x00000176, "[Payment] product information mismatch." },

            { 0x00000258, "[Login] log in error." },
            { 0x00000259, "[Login] register account format error." },
            { 0x0000025a, "[Login] register password format error." },
            { 0x0000025b, "[Login] register account existed." },
            { 0x0000025c, "[Login] register too frequently." },
            { 0x00000263, "[Login] register account cannot be mobile phone format." },
            { 0x00000264, "[Login] register account reaches max limit on this device." },

            { 0x0000025d, "[Login] validation code mobile phone format error." },
            { 0x0000025e, "[Login] validation code too frequently." },
            { 0x0000025f, "[Login] validation code not sent." },
            { 0x00000260, "[Login] validation code cannot expires." },
            { 0x00000261, "[Login] validation code error." },
            { 0x00000262, "[Login] invalid account or password." },

            { 0x0000029e, "[Login] mobile phone register format error." },

            { 0x0000026c, "[Login] binding error." },
            { 0x0000026d, "[Login] binding mobile phone error." },
            { 0x0000026e, "[Login] mobile phone cannot be null." },
            { 0x0000026f, "[Login] mobile phone format error." },
            { 0x00000270, "[Login] validation code cannot be null." },
            { 0x00000271, "[Login] validation code error." },
            { 0x00000272, "[Login] validation code expires." },
            { 0x00000273, "[Login] get validation code first." },

            { 0x00000277, "[Login] binding email error." },
            { 0x00000278, "[Login] email cannot be null." },
            { 0x00000279, "[Login] email format error." },

            { 0x00000384, "[Sharing] disable sharing." },
            { 0x00000385, "[Sharing] sharing fail." },

            { 0x000003d4, "[Google-Ad] disable google universal advertising." },

            { 0x000003de, "[Anti-Addiction] disable anti-addiction detecting." },
            { 0x000003df, "[Anti-Addiction] not certificated." },
        };

        /// <summary>
        /// Returns a fresh ProcessResult and fills ErrorCode and ErrorMessage only when the code is
        /// positive and listed. For example, 0x0000015e sets code 350 with "[Payment] invalid
        /// store.". A code of 0, a negative code or an unlisted code such as 5 returns the result
        /// unfilled, not the Unknown entry.
        /// </summary>
        public static ProcessResult MakeErrorResult(int errorCode)
        {
            // TryGetValue leaves message null for an unlisted code, and the check below relies on
            // that.
            ErrorList.TryGetValue(errorCode, out var message);
            var result = new ProcessResult();
            if (errorCode > 0 && message != null)
            {
                result.ErrorCode = errorCode;
                result.ErrorMessage = message;
            }

            return result;
        }

        /// <summary>
        /// The enum overloads only cast to int, so an enum value absent from ErrorList still yields
        /// an unfilled result.
        /// </summary>
        public static ProcessResult MakeErrorResult(ErrorCode errorCode)
        {
            return MakeErrorResult((int)errorCode);
        }

        public static ProcessResult MakeErrorResult(ErrorType errorType)
        {
            return MakeErrorResult((int)errorType);
        }
    }

    internal enum ErrorType
    {
        /// <summary>
        /// 0x64 is the "[Initialize] init error." entry in ErrorList.
        /// </summary>
        NoInit = 0x00000064,
    }
}
