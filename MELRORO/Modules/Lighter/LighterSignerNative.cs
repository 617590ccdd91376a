/*
 * Binds managed code to the native lighter-signer library. The extern declarations cover client
 * creation and checks, signing of create, cancel, modify and withdraw transactions, API key and
 * nonce lookup, and auth tokens. The two calls that return strings are wrapped so the native ANSI
 * string is copied into a managed string. The static constructor registers ResolveDllImport for
 * this assembly, so the first native call resolves the logical library name through it. Resolution
 * picks a file name for the OS, tries a fixed list of directories, and only then falls back to the
 * runtime's normal search.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace MELRORO.Modules.Lighter
{
    public static class LighterSignerNative
    {
        // ネイティブライブラリ名
        private const string DllName = "lighter-signer";

        [DllImport(DllName, EntryPoint = "CreateClient", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern IntPtr CreateClientNative(string url, string privateKey, int chainId, int apiKeyIndex, long accountIndex);

        /// <summary>
        /// If the native side returns a null pointer, the result is null, because PtrToStringAnsi
        /// maps IntPtr.Zero to null.
        /// </summary>
        public static string CreateClient(string url, string privateKey, int chainId, int apiKeyIndex, long accountIndex)
        {
            return Marshal.PtrToStringAnsi(CreateClientNative(url, privateKey, chainId, apiKeyIndex, accountIndex));
        }

        /// <summary>
        /// With no EntryPoint set, the native export must have the same name as this method.
        /// Argument order and widths must match the native signature exactly, because Cdecl passes
        /// them by position. cPrice and cTriggerPrice are int here but long in SignModifyOrder, and
        /// each must stay as its export declares it.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SignedTxResponse SignCreateOrder(
            int cMarketIndex,
            long cClientOrderIndex,
            long cBaseAmount,
            int cPrice,
            int cIsAsk,
            int cOrderType,
            int cTimeInForce,
            int cReduceOnly,
            int cTriggerPrice,
            long cOrderExpiry,
            long cNonce,
            int cApiKeyIndex,
            long cAccountIndex);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SignedTxResponse SignCancelOrder(int cMarketIndex, long cOrderIndex, long cNonce, int cApiKeyIndex, long cAccountIndex);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SignedTxResponse SignModifyOrder(
            int cMarketIndex,
            long cIndex,
            long cBaseAmount,
            long cPrice,
            long cTriggerPrice,
            long cNonce,
            int cApiKeyIndex,
            long cAccountIndex);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern SignedTxResponse SignWithdraw(
            long cAmount,
            long cOrderExpiry,
            long cNonce,
            int cApiKeyIndex,
            long cAccountIndex);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern ApiKeyResponse GetApiKey(int apiKeyIndex, long accountIndex);

        [DllImport(DllName, EntryPoint = "CheckClient", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern IntPtr CheckClientNative(int cApiKeyIndex, long cAccountIndex);

        public static string CheckClient(int cApiKeyIndex, long cAccountIndex)
        {
            // Same conversion as CreateClient: a null native pointer comes back as a null string.
            return Marshal.PtrToStringAnsi(CheckClientNative(cApiKeyIndex, cAccountIndex));
        }

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern long GetNonce(int cApiKeyIndex, long cAccountIndex);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern StrOrErr CreateAuthToken(long cDeadline, int cApiKeyIndex, long cAccountIndex);

        // -- プラットフォーム判定 & DLL探索パス解決 --
        static LighterSignerNative()
        {
            // LighterSignerNative がロードされるときに内部Resolverを起動可能にする
            NativeLibrary.SetDllImportResolver(typeof(LighterSignerNative).Assembly, ResolveDllImport);
        }

        /// <summary>
        /// lighter-signer をプラットフォーム別パスから解決
        /// </summary>
        private static IntPtr ResolveDllImport(string libraryName, System.Reflection.Assembly assembly, DllImportSearchPath? searchPath)
        {
            // Returning IntPtr.Zero for any other library name hands it back to the runtime's
            // default probing. This resolver therefore affects only lighter-signer imports from
            // this assembly.
            if (!string.Equals(libraryName, DllName, StringComparison.Ordinal))
            {
                return IntPtr.Zero;
            }

            var platformFile = GetPlatformLibraryName();
            var candidatePathList = GetCandidatePaths(platformFile, assembly);

            foreach (var candidate in candidatePathList)
            {
                // Candidates are tried in order and the first existing file is loaded. If that
                // file exists but cannot be loaded, NativeLibrary.Load throws, and later
                // candidates are not tried.
                if (File.Exists(candidate))
                {
                    return NativeLibrary.Load(candidate);
                }
            }

            // When no candidate exists, TryLoad searches by the platform file name with the
            // import's search path. A failure returns IntPtr.Zero, which lets the runtime go on
            // with its own resolution of lighter-signer.
            return NativeLibrary.TryLoad(platformFile, assembly, searchPath, out var nativeLibraryHandle) ? nativeLibraryHandle : IntPtr.Zero;
        }

        /// <summary>
        /// Windows and macOS each map to one file whatever the process architecture. Only Linux
        /// switches on it, so an Arm64 process gets the linux-arm64 .so. Any other OS or Linux
        /// architecture throws PlatformNotSupportedException while the library is being resolved.
        /// </summary>
        private static string GetPlatformLibraryName()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return "lighter-signer-windows-amd64.dll";
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return "lighter-signer-darwin-arm64.dylib";
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return RuntimeInformation.ProcessArchitecture switch
                {
                    Architecture.X64 => "lighter-signer-linux-amd64.so",
                    Architecture.Arm64 => "lighter-signer-linux-arm64.so",
                    _ => throw new PlatformNotSupportedException(),
                };
            }

            throw new PlatformNotSupportedException("Unsupported OS for lighter-signer.");
        }

        private static string[] GetCandidatePaths(string fileName, System.Reflection.Assembly assembly)
        {
            // Search order: base directory, its lib and libs/MELRORO/lib, then the assembly's
            // directory and its lib. Earlier entries win.
            string baseDir = AppContext.BaseDirectory;
            // If GetDirectoryName yields null, the base directory stands in. The last two
            // candidates then duplicate the first and second, which costs only extra File.Exists
            // checks.
            string assemblyDir = Path.GetDirectoryName(assembly.Location) ?? baseDir;
            
            return new[]
            {
                // 最優先: ベースディレクトリ直下
                Path.Combine(baseDir, fileName),

                // ビルド出力の lib および libs/MELRORO/lib 配下
                Path.Combine(baseDir, "lib", fileName),
                Path.Combine(baseDir, "libs", "MELRORO", "lib", fileName),

                // アセンブリロケーション基準の探索（環境差異吸収用）
                Path.Combine(assemblyDir, fileName), // アセンブリ直下
                Path.Combine(assemblyDir, "lib", fileName), // アセンブリ直下の lib
            };
        }
    }
}
