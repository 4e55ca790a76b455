/*
 * Loads a native smart-card library, choosing the 64-bit or 32-bit file name to match the current
 * process, and binds twenty named exports to delegate fields. LoadLibrary, which runs
 * OnMapDLLMethods, must succeed before any onCPP wrapper can reach the library. UnloadLibrary
 * frees the module, clears the operation delegates and resets the loaded state. The handle, loaded
 * flag, active name and delegates are shared state guarded by the one _guard lock, so calls
 * through one instance run one at a time. Wrappers report failure as a CommonReturnCode, or as a
 * negative int for the content-validity check, and log the message through NLog rather than
 * throwing.
 */
using HSUtils;
using NLog;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using static SCardMWInterface.CMSSCardDLLCommonDelegateContract;

namespace SCardMWInterface
{
    /// <summary>
    /// Wraps the C++ exports of the CMSDLL. Each export is mapped to a delegate when the library is loaded. Each
    /// wrapper checks its arguments and that the export is mapped (by throwing an exception), calls the export,
    /// converts the unmanaged results to .Net types and frees the unmanaged buffers that were returned.
    /// </summary>
    public class CMSSCardCommonCPPCore : CMSSCardDLLCommonDelegateContract, ICMSSCardCommonCPPCore
    {
        /// <summary>
        /// Module handle returned by Utilities.loadLibrary, or IntPtr.Zero when nothing is loaded.
        /// Each wrapper treats the library as usable only when this is non-zero and _libraryLoaded
        /// is true. UnloadLibrary's finally block puts it back to zero on every path.
        /// </summary>
        protected IntPtr _hModule;
        /// <summary>
        /// Set true by LoadLibrary only after a non-zero handle comes back, and before mapping, so
        /// OnMapDLLMethods sees a loaded library. It is cleared together with the handle in
        /// UnloadLibrary, which also runs when mapping fails inside LoadLibrary.
        /// </summary>
        protected bool _libraryLoaded;
        /// <summary>
        /// File name given to the successful load. It appears in log messages, is returned by
        /// ActiveLibrary and is reset to empty on unload.
        /// </summary>
        protected string _activeDLLName;
        /// <summary>
        /// Library names per process bitness. The constructor blanks both. LoadLibrary reads only
        /// the one matching Environment.Is64BitProcess and returns InvalidArgs if that one is null,
        /// empty or white space, so it has to be filled in before LoadLibrary is called.
        /// </summary>
        protected string _DLLName64Bit;
        protected string _DLLName32Bit;

        /// <summary>
        /// Delegates for the operation exports. Each stays null until OnMapDLLMethods binds it and
        /// goes back to null in OnUnMapDLLMethods. The matching wrapper returns ErrorMappingAPI
        /// instead of calling a null delegate.
        /// </summary>
        protected GetFileVersionFuncPtr _GetFileVersionDelegate;
        protected GetSCardATRFuncPtr _GetSCardATRDelegate;
        protected GetListOfSmartCardReadersFuncPtr _GetListOfSmartCardReadersDelegate;
        protected GetSmartCardSerialNumberFuncPtr _GetSmartCardSerialNumberDelegate;
        /// <summary>
        /// Bound to the export that makes the key pair and hands back the CSR text in a library
        /// buffer. That buffer is later released with the string-free export.
        /// </summary>
        protected CreateKeyPairAndCSRFuncPtr _CreateKeyPairAndCSRDelegate;
        protected DeleteAllKeyContainersFuncPtr _DeleteAllKeyContainersDelegate;
        protected ImportCertificateFuncPtr _ImportCertificateDelegate;
        /// <summary>
        /// Bound to the export that returns two library buffers, a subject string and certificate
        /// bytes. Its wrapper releases each of them separately with the string-free export.
        /// </summary>
        protected GetNHSCertDetailsFuncPtr _GetNHSCertDetailsDelegate;
        protected DeleteByKeyContainerNameFuncPtr _DeleteByKeyContainerNameDelegate;
        protected GetCertificateByKeyContainerNameFuncPtr _GetCertificateByKeyContainerNameDelegate;
        protected EnumerateKeyContainersFuncPtr _EnumerateKeyContainersDelegate;
        /// <summary>
        /// Bound to the export that writes a retry count through an out int. Its wrapper passes
        /// that count back even when validation fails.
        /// </summary>
        protected ValidateSmartCardPinFuncPtr _ValidateSmartCardPinDelegate;
        protected ChangeSmartCardUserPinFuncPtr _ChangeSmartCardUserPinDelegate;
        protected ChangeSmartCardAdminPinFuncPtr _ChangeSmartCardAdminPinDelegate;
        protected UnblockSmartCardPinFuncPtr _UnblockSmartCardPinDelegate;
        /// <summary>
        /// Unlike the other operation exports, this one returns a signed int whose negative values
        /// mean failure, and its wrapper keeps that sign convention in its own result.
        /// </summary>
        protected CheckSmartCardContentValidityFuncPtr _CheckSmartCardContentValidityDelegate;

        /// <summary>
        /// Release exports for buffers the library hands back. Wrappers call them from finally
        /// blocks, and only when the returned pointer is non-zero, so a buffer is released even
        /// when conversion fails after the call.
        /// </summary>
        protected FreeStringDataFuncPtr _FreeStringDataDelegate;
        /// <summary>
        /// Releases the pointer arrays produced by the reader-listing and key-container enumeration
        /// exports.
        /// </summary>
        protected FreeAllocatedStringArrayFuncPtr _FreeAllocatedStringArrayDelegate;
        protected FreeBYTEArrayFuncPtr _FreeBYTEArrayDelegate;
        /// <summary>
        /// Releases the array of key container records produced by the content-validity export.
        /// </summary>
        protected FreeHSKEYCONTINFOArrayFuncPtr _FreeHSKEYCONTINFOArrayDelegate;

        /// <summary>
        /// Single lock for all shared state. Every instance member that reads or writes the handle,
        /// flag or delegates locks on it. Monitor locks are re-entrant, which lets LoadLibrary call
        /// OnMapDLLMethods and UnloadLibrary while it already holds the lock.
        /// </summary>
        protected object _guard = new object();


        /// <summary>
        /// Starts in the unloaded state, with no handle, no names and no bound delegates.
        /// LoadLibrary has to succeed before any wrapper can reach the native library.
        /// </summary>
        public CMSSCardCommonCPPCore()
        {
            CommonReturnCode returnCode = CommonReturnCode.Success;
            _hModule = IntPtr.Zero;
            _libraryLoaded = false;
            _activeDLLName = String.Empty;
            _DLLName32Bit = string.Empty;
            _DLLName64Bit = string.Empty;

            // Clears the operation delegates so the wrappers' null checks hold from the start.
            // OnUnMapDLLMethods is virtual, so an override runs here before any derived
            // constructor body.
            returnCode = OnUnMapDLLMethods();
            if (returnCode != CommonReturnCode.Success)
            {
                // In this class OnUnMapDLLMethods only returns Success, so this throw is reached
                // only when an override reports failure. The exception then carries that
                // override's code.
                throw new CommonException(SCardMWIntfRes.ONUNMAPDLLMETHODSFAIL,
                                            returnCode);
            }
        }

        /// <summary>
        /// Determines if host system is 32 or 64 bit, and loads the corresponding library.
        /// </summary>
        /// <returns></returns>
        public virtual CommonReturnCode LoadLibrary()
        {
            // Result of the call. It stays Success unless the catch block replaces it with a
            // CommonException code or with UnHandledException.
            CommonReturnCode returnCode = CommonReturnCode.Success;
            // Marks that this particular call loaded the module. The catch block uses it so that
            // it unloads only what this call loaded, never a library brought in by an earlier
            // call.
            bool loadedByThisCall = false;

            // Held across the whole load-and-map sequence, so no wrapper can see a handle whose
            // delegates are only partly bound.
            lock (_guard)
            {
                try
                {
                    // The name for the running bitness is validated before the already-loaded
                    // check, so a blank name yields InvalidArgs even when a library is already
                    // loaded.
                    if (Environment.Is64BitProcess)
                    {
                        if (String.IsNullOrWhiteSpace(_DLLName64Bit))
                        {
                            throw new CommonException(SCardMWIntfRes.CMS64BITDLLPATHINVALID, CommonReturnCode.InvalidArgs);
                        }
                    }
                    else
                    {
                        if (String.IsNullOrWhiteSpace(_DLLName32Bit))
                        {
                            throw new CommonException(SCardMWIntfRes.CMS32BITDLLPATHINVALID, CommonReturnCode.InvalidArgs);
                        }
                    }

                    // A second load without an unload in between is rejected with LibLoaded. The
                    // current module and its delegates are left untouched.
                    if (_libraryLoaded == false)
                    {
                        String dllName = String.Empty;
                        if (Environment.Is64BitProcess)
                        {
                            dllName = _DLLName64Bit;
                        }
                        else
                        {
                            dllName = _DLLName32Bit;
                        }

                        // A zero handle means the load failed. It is reported as LoadLibFailed,
                        // with the attempted name in the message.
                        _hModule = Utilities.loadLibrary(dllName);
                        if (_hModule == IntPtr.Zero)
                        {
                            throw new CommonException(String.Format(SCardMWIntfRes.LOADCMSDLLFAIL, dllName),
                                                        CommonReturnCode.LoadLibFailed);
                        }
                        else
                        {
                            // The flag, handle and name are set before mapping because
                            // OnMapDLLMethods rejects the call unless the handle is non-zero and
                            // the flag is true.
                            _libraryLoaded = true;
                            loadedByThisCall = true;
                            _activeDLLName = dllName;

                            // OnMapDLLMethods stops at the first export it cannot bind and returns
                            // that code. Throwing here sends control to the catch block, which
                            // unloads the module, so a partly mapped library is not kept.
                            returnCode = OnMapDLLMethods();
                            if (returnCode != CommonReturnCode.Success)
                            {
                                throw new CommonException(String.Format(SCardMWIntfRes.FAILTOMAPCMSDLL, _activeDLLName),
                                                            returnCode);
                            }
                        }
                    }
                    else
                    {
                        // Example: calling LoadLibrary twice returns Success the first time and
                        // LibLoaded the second, with only an error log written for the second
                        // call.
                        throw new CommonException(String.Format(SCardMWIntfRes.DLLALREADYLOADED, _activeDLLName),
                                                    CommonReturnCode.LibLoaded);
                    }
                }
                catch (Exception ex)
                {
                    String logError = String.Empty;

                    //if the library was loaded by this call, unload it.
                    if (loadedByThisCall == true)
                    {
                        // UnloadLibrary frees the module, clears the delegates and resets the
                        // state. Its own return code is ignored, so the caller sees the code of
                        // the failure that led here, such as the mapping error.
                        UnloadLibrary();
                    }

                    // Only an exception whose exact type is CommonException supplies its
                    // returnCode. A subclass of it falls through to the general branch.
                    if (ex.GetType() == typeof(CommonException))
                    {
                        returnCode = (ex as CommonException).returnCode;

                        logError = "Common Exception occurred - " + ex.Message;
                    }
                    else
                    {
                        // A code already set is kept. A general exception becomes
                        // UnHandledException only while the result is still Success.
                        if (returnCode == CommonReturnCode.Success)
                        {
                            returnCode = CommonReturnCode.UnHandledException;
                        }

                        logError = "Exception occurred - " + ex.Message + ".";
                    }

                    // Failures are logged and returned rather than rethrown. The null-conditional
                    // skips logging if no logger comes back.
                    LogManager.GetCurrentClassLogger()?.Error(logError);
                }
            }

            return returnCode;
        }

        /// <summary>
        /// Unloads library that was previously loaded.
        /// </summary>
        /// <returns></returns>
        public virtual CommonReturnCode UnloadLibrary()
        {
            // Result of the unload: LibUnloaded when nothing was loaded, the freeLibrary code when
            // freeing fails, and Success otherwise.
            CommonReturnCode returnCode = CommonReturnCode.Success;

            lock (_guard)
            {
                try
                {
                    // Both the handle and the flag must show a loaded module. Otherwise nothing is
                    // freed and LibUnloaded is reported.
                    if ((_hModule != IntPtr.Zero) && (_libraryLoaded == true))
                    {
                        // Utilities.freeLibrary reports through a CommonReturnCode. A non-Success
                        // result is thrown with the library name in the message.
                        returnCode = Utilities.freeLibrary(_hModule);
                        if (returnCode != CommonReturnCode.Success)
                        {
                            throw new CommonException(String.Format(SCardMWIntfRes.UNLOADCMSDLLFAIL, _activeDLLName),
                                                        returnCode);
                        }

                        // On this path, delegates are cleared only after the module has been freed
                        // without error. When the free fails, the catch block clears them instead.
                        OnUnMapDLLMethods();
                    }
                    else
                    { //library was never loaded.
                        // Example: UnloadLibrary called right after construction returns
                        // LibUnloaded and logs an error. The finally block still resets the
                        // fields, which already hold their unloaded values.
                        throw new CommonException(SCardMWIntfRes.DLLALREADYUNLOADED,
                                                    CommonReturnCode.LibUnloaded);

                    }
                }
                catch (Exception ex)
                {
                    String logError = String.Empty;

                    //if the library could not be freed, still unmap its exports, as it is marked unloaded below.
                    if (_libraryLoaded == true)
                    {
                        OnUnMapDLLMethods();
                    }

                    // Same code selection as LoadLibrary: the exact CommonException type gives its
                    // own code, and anything else becomes UnHandledException.
                    if (ex.GetType() == typeof(CommonException))
                    {
                        returnCode = (ex as CommonException).returnCode;

                        logError = "Common Exception occurred - " + ex.Message;
                    }
                    else
                    {
                        if (returnCode == CommonReturnCode.Success)
                        {
                            returnCode = CommonReturnCode.UnHandledException;
                        }

                        logError = "Exception occurred - " + ex.Message + ".";
                    }

                    LogManager.GetCurrentClassLogger()?.Error(logError);

                }
                finally
                {
                    // Runs on success and on every failure. After this method returns, the object
                    // is in the unloaded state even if the native free failed.
                    _hModule = IntPtr.Zero;
                    _libraryLoaded = false;
                    _activeDLLName = String.Empty;
                }
            }

            return returnCode;
        }

        /// <summary>
        /// Returns the name of active CMSDLL library if loaded.
        /// </summary>
        public String ActiveLibrary
        {
            get
            {
                lock (_guard)
                {
                    // The name is reported only while the handle is non-zero and the flag is true.
                    // In any other state an empty string comes back.
                    if ((_hModule != IntPtr.Zero) && (_libraryLoaded == true))
                    {
                        return _activeDLLName;
                    }
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Maps function pointers to delegates.
        /// </summary>
        /// <returns></returns>
        public virtual CommonReturnCode OnMapDLLMethods()
        {
            // Result of mapping. It is Success when all twenty exports are bound; otherwise it is
            // the code of the first binding that failed, or UnHandledException.
            CommonReturnCode returnCode = CommonReturnCode.Success;

            lock (_guard)
            {
                try
                {
                    // Binding needs a loaded module. Calling this before LoadLibrary returns
                    // LibNotInitialized and binds nothing.
                    if ((_hModule == IntPtr.Zero) || (_libraryLoaded != true))
                    {
                        throw new CommonException(SCardMWIntfRes.CMSDLLNOTINITIALIZED,
                                                    CommonReturnCode.LibNotInitialized);
                    }

                    /*********************
                     Common CMSDLL delegates mapping.
                    *********************/

                    returnCode = Utilities.mapDLLFuncPtrToDelegate<GetFileVersionFuncPtr>
                                    (_hModule, SCardMWIntfRes.DLLEXPORT_GETFILEVERSION, ref _GetFileVersionDelegate);
                    // Each binding follows one pattern. It looks up the export named by the
                    // resource string in the module, stores the delegate through the ref field,
                    // and throws on the first non-Success code, so later exports are not
                    // attempted.
                    if (returnCode != CommonReturnCode.Success)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.FAILEDTOMAPDELEGATE, SCardMWIntfRes.DLLEXPORT_GETFILEVERSION), returnCode);
                    }

                    returnCode = Utilities.mapDLLFuncPtrToDelegate<GetSCardATRFuncPtr>
                                    (_hModule, SCardMWIntfRes.DLLEXPORT_GETSCARDATR, ref _GetSCardATRDelegate);
                    if (returnCode != CommonReturnCode.Success)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.FAILEDTOMAPDELEGATE, SCardMWIntfRes.DLLEXPORT_GETSCARDATR), returnCode);
                    }

                    returnCode = Utilities.mapDLLFuncPtrToDelegate<GetListOfSmartCardReadersFuncPtr>
                                    (_hModule, SCardMWIntfRes.DLLEXPORT_GETLISTOFSMARTCARDREADERS, ref _GetListOfSmartCardReadersDelegate);
                    if (returnCode != CommonReturnCode.Success)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.FAILEDTOMAPDELEGATE, SCardMWIntfRes.DLLEXPORT_GETLISTOFSMARTCARDREADERS), returnCode);
                    }

                    returnCode = Utilities.mapDLLFuncPtrToDelegate<GetSmartCardSerialNumberFuncPtr>
                                    (_hModule, SCardMWIntfRes.DLLEXPORT_GETSMARTCARDSERIALNUMBER, ref _GetSmartCardSerialNumberDelegate);
                    if (returnCode != CommonReturnCode.Success)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.FAILEDTOMAPDELEGATE, SCardMWIntfRes.DLLEXPORT_GETSMARTCARDSERIALNUMBER), returnCode);
                    }

                    // If this binding fails, the four delegates bound above it stay set until
                    // LoadLibrary's cleanup unloads and unmaps them.
                    returnCode = Utilities.mapDLLFuncPtrToDelegate<CreateKeyPairAndCSRFuncPtr>
                                    (_hModule, SCardMWIntfRes.DLLEXPORT_CREATEKEYPAIRANDCSR, ref _CreateKeyPairAndCSRDelegate);
                    if (returnCode != CommonReturnCode.Success)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.FAILEDTOMAPDELEGATE, SCardMWIntfRes.DLLEXPORT_CREATEKEYPAIRANDCSR), returnCode);
                    }

                    returnCode = Utilities.mapDLLFuncPtrToDelegate<DeleteAllKeyContainersFuncPtr>
                                    (_hModule, SCardMWIntfRes.DLLEXPORT_DELETEALLKEYCONTAINERS, ref _DeleteAllKeyContainersDelegate);
                    if (returnCode != CommonReturnCode.Success)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.FAILEDTOMAPDELEGATE, SCardMWIntfRes.DLLEXPORT_DELETEALLKEYCONTAINERS), returnCode);
                    }

                    returnCode = Utilities.mapDLLFuncPtrToDelegate<ImportCertificateFuncPtr>
                                   (_hModule, SCardMWIntfRes.DLLEXPORT_IMPORTCERTIFICATE, ref _ImportCertificateDelegate);
                    if (returnCode != CommonReturnCode.Success)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.FAILEDTOMAPDELEGATE, SCardMWIntfRes.DLLEXPORT_IMPORTCERTIFICATE), returnCode);
                    }

                    returnCode = Utilities.mapDLLFuncPtrToDelegate<GetNHSCertDetailsFuncPtr>
                                 (_hModule, SCardMWIntfRes.DLLEXPORT_GETNHSCERTDETAILS, ref _GetNHSCertDetailsDelegate);
                    if (returnCode != CommonReturnCode.Success)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.FAILEDTOMAPDELEGATE, SCardMWIntfRes.DLLEXPORT_GETNHSCERTDETAILS), returnCode);
                    }

                    returnCode = Utilities.mapDLLFuncPtrToDelegate<DeleteByKeyContainerNameFuncPtr>
                                (_hModule, SCardMWIntfRes.DLLEXPORT_DELETEBYKEYCONTAINERNAME, ref _DeleteByKeyContainerNameDelegate);
                    if (returnCode != CommonReturnCode.Success)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.FAILEDTOMAPDELEGATE, SCardMWIntfRes.DLLEXPORT_DELETEBYKEYCONTAINERNAME), returnCode);
                    }

                    returnCode = Utilities.mapDLLFuncPtrToDelegate<GetCertificateByKeyContainerNameFuncPtr>
                                (_hModule, SCardMWIntfRes.DLLEXPORT_GETCERTIFICATEBYKEYCONTAINERNAME, ref _GetCertificateByKeyContainerNameDelegate);
                    if (returnCode != CommonReturnCode.Success)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.FAILEDTOMAPDELEGATE, SCardMWIntfRes.DLLEXPORT_GETCERTIFICATEBYKEYCONTAINERNAME), returnCode);
                    }

                    returnCode = Utilities.mapDLLFuncPtrToDelegate<EnumerateKeyContainersFuncPtr>
                                (_hModule, SCardMWIntfRes.DLLEXPORT_ENUMERATEKEYCONTAINERS, ref _EnumerateKeyContainersDelegate);
                    if (returnCode != CommonReturnCode.Success)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.FAILEDTOMAPDELEGATE, SCardMWIntfRes.DLLEXPORT_ENUMERATEKEYCONTAINERS), returnCode);
                    }

                    returnCode = Utilities.mapDLLFuncPtrToDelegate<ValidateSmartCardPinFuncPtr>
                                (_hModule, SCardMWIntfRes.DLLEXPORT_VALIDATESMARTCARDPIN, ref _ValidateSmartCardPinDelegate);
                    if (returnCode != CommonReturnCode.Success)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.FAILEDTOMAPDELEGATE, SCardMWIntfRes.DLLEXPORT_VALIDATESMARTCARDPIN), returnCode);
                    }

                    returnCode = Utilities.mapDLLFuncPtrToDelegate<ChangeSmartCardUserPinFuncPtr>
                                (_hModule, SCardMWIntfRes.DLLEXPORT_CHANGESMARTCARDUSERPIN, ref _ChangeSmartCardUserPinDelegate);
                    if (returnCode != CommonReturnCode.Success)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.FAILEDTOMAPDELEGATE, SCardMWIntfRes.DLLEXPORT_CHANGESMARTCARDUSERPIN), returnCode);
                    }

                    returnCode = Utilities.mapDLLFuncPtrToDelegate<ChangeSmartCardAdminPinFuncPtr>
                                (_hModule, SCardMWIntfRes.DLLEXPORT_CHANGESMARTCARDADMINPIN, ref _ChangeSmartCardAdminPinDelegate);
                    if (returnCode != CommonReturnCode.Success)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.FAILEDTOMAPDELEGATE, SCardMWIntfRes.DLLEXPORT_CHANGESMARTCARDADMINPIN), returnCode);
                    }

                    returnCode = Utilities.mapDLLFuncPtrToDelegate<UnblockSmartCardPinFuncPtr>
                                (_hModule, SCardMWIntfRes.DLLEXPORT_UNBLOCKSMARTCARDPIN, ref _UnblockSmartCardPinDelegate);
                    if (returnCode != CommonReturnCode.Success)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.FAILEDTOMAPDELEGATE, SCardMWIntfRes.DLLEXPORT_UNBLOCKSMARTCARDPIN), returnCode);
                    }

                    // Last of the sixteen operation exports. OnUnMapDLLMethods resets exactly
                    // these sixteen fields.
                    returnCode = Utilities.mapDLLFuncPtrToDelegate<CheckSmartCardContentValidityFuncPtr>
                                (_hModule, SCardMWIntfRes.DLLEXPORT_CHECKSMARTCARDCONTENTVALIDITY, ref _CheckSmartCardContentValidityDelegate);
                    if (returnCode != CommonReturnCode.Success)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.FAILEDTOMAPDELEGATE, SCardMWIntfRes.DLLEXPORT_CHECKSMARTCARDCONTENTVALIDITY), returnCode);
                    }


                    // The four release exports are bound after the operation exports. A library
                    // that lacks any one of them therefore fails the load even though its
                    // operations were found.
                    returnCode = Utilities.mapDLLFuncPtrToDelegate<FreeStringDataFuncPtr>
                                    (_hModule, SCardMWIntfRes.DLLEXPORT_FREESTRINGDATA, ref _FreeStringDataDelegate);
                    if (returnCode != CommonReturnCode.Success)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.FAILEDTOMAPDELEGATE, SCardMWIntfRes.DLLEXPORT_FREESTRINGDATA), returnCode);
                    }

                    returnCode = Utilities.mapDLLFuncPtrToDelegate<FreeAllocatedStringArrayFuncPtr>
                                    (_hModule, SCardMWIntfRes.DLLEXPORT_FREEALLOCATEDSTRINGARRAY, ref _FreeAllocatedStringArrayDelegate);
                    if (returnCode != CommonReturnCode.Success)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.FAILEDTOMAPDELEGATE, SCardMWIntfRes.DLLEXPORT_FREEALLOCATEDSTRINGARRAY), returnCode);
                    }

                    returnCode = Utilities.mapDLLFuncPtrToDelegate<FreeBYTEArrayFuncPtr>
                                    (_hModule, SCardMWIntfRes.DLLEXPORT_FREEBYTEARRAY, ref _FreeBYTEArrayDelegate);
                    if (returnCode != CommonReturnCode.Success)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.FAILEDTOMAPDELEGATE, SCardMWIntfRes.DLLEXPORT_FREEBYTEARRAY), returnCode);
                    }

                    // Release export for the key container record array read by
                    // onCPPCheckSmartCardContentValidity.
                    returnCode = Utilities.mapDLLFuncPtrToDelegate<FreeHSKEYCONTINFOArrayFuncPtr>
                                    (_hModule, SCardMWIntfRes.DLLEXPORT_FREEHSKEYCONTINFOARRAY, ref _FreeHSKEYCONTINFOArrayDelegate);
                    if (returnCode != CommonReturnCode.Success)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.FAILEDTOMAPDELEGATE, SCardMWIntfRes.DLLEXPORT_FREEHSKEYCONTINFOARRAY), returnCode);
                    }
                }
                catch (Exception ex)
                {
                    String logError = String.Empty;

                    // Unlike LoadLibrary, this method does no cleanup on failure. Delegates bound
                    // before the failing export stay set until the caller unloads.
                    if (ex.GetType() == typeof(CommonException))
                    {
                        returnCode = (ex as CommonException).returnCode;

                        logError = "Common Exception occurred - " + ex.Message;
                    }
                    else
                    {
                        if (returnCode == CommonReturnCode.Success)
                        {
                            returnCode = CommonReturnCode.UnHandledException;
                        }

                        logError = "Exception occurred - " + ex.Message + ".";
                    }

                    LogManager.GetCurrentClassLogger()?.Error(logError);
                }
            }
            // Callers must check this code, because mapping failures are not thrown to them.
            return returnCode;
        }

        /// <summary>
        /// Resets the sixteen operation delegates to null, so every wrapper reports ErrorMappingAPI
        /// instead of calling into an unloaded module. It returns Success in every case here, and
        /// only the constructor looks at the value.
        /// </summary>
        public virtual CommonReturnCode OnUnMapDLLMethods()
        {
            lock (_guard)
            {
                _GetFileVersionDelegate = null;

                _GetSCardATRDelegate = null;

                _GetListOfSmartCardReadersDelegate = null;

                _GetSmartCardSerialNumberDelegate = null;

                _CreateKeyPairAndCSRDelegate = null;

                _DeleteAllKeyContainersDelegate = null;

                _ImportCertificateDelegate = null;

                _GetNHSCertDetailsDelegate = null;

                _DeleteByKeyContainerNameDelegate = null;

                _GetCertificateByKeyContainerNameDelegate = null;

                _EnumerateKeyContainersDelegate = null;

                _ValidateSmartCardPinDelegate = null;

                _ChangeSmartCardUserPinDelegate = null;

                _ChangeSmartCardAdminPinDelegate = null;

                _UnblockSmartCardPinDelegate = null;

                _CheckSmartCardContentValidityDelegate = null;

                return CommonReturnCode.Success;
            }
        }

        /// <summary>
        /// Asks the library for the version string of the file at filePath and copies it into a
        /// managed string. The export's int result is cast straight to CommonReturnCode, so it
        /// shares that enumeration. Example: an export result equal to InvalidArgs reaches the
        /// caller as InvalidArgs.
        /// </summary>
        protected override CommonReturnCode onCPPGetFileVersion(String filePath, out String versionNo, String logFilePath)
        {
            CommonReturnCode commonReturnCode = CommonReturnCode.Success;
            
            // Assigned before anything can fail, so the out parameter holds a value on every
            // return path.
            versionNo = String.Empty;
            
            //parameters to invoke CMSDLL GetFileVersion 
            IntPtr versionPtr = IntPtr.Zero;
            // Length reported by the export. The conversion below does not use it; it reads up to
            // the first zero byte instead.
            uint versionLen = 0;///true length of data

            String outVersionNo = String.Empty;

            // The whole call, including conversion and release, runs under the lock. An unload
            // therefore cannot free the module between calling the export and releasing its
            // buffer.
            lock (_guard)
            {
                try
                {
                    // Argument checks come before library checks, so a blank path yields
                    // InvalidArgs even when no library is loaded. logFilePath is handed to the
                    // export as given.
                    if (String.IsNullOrWhiteSpace(filePath))
                    {
                        throw new CommonException(SCardMWIntfRes.FILEPATHINVALID,
                                                    CommonReturnCode.InvalidArgs);
                    }

                    // Gives LibNotInitialized when LoadLibrary has not succeeded or UnloadLibrary
                    // has run since.
                    if ((_hModule == IntPtr.Zero) || (_libraryLoaded != true))
                    {
                        throw new CommonException(SCardMWIntfRes.CMSDLLNOTINITIALIZED,
                                                    CommonReturnCode.LibNotInitialized);
                    }

                    if (_GetFileVersionDelegate == null)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.DELEGATETOCPPFUNCINVALID, SCardMWIntfRes.DLLEXPORT_GETFILEVERSION),
                                                    CommonReturnCode.ErrorMappingAPI);
                    }

                    // The string-free delegate is required up front because the export returns a
                    // library buffer. A call with no way to release that buffer is refused with
                    // ErrorMappingAPI.
                    if (_FreeStringDataDelegate == null)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.DELEGATETOCPPFUNCINVALID, SCardMWIntfRes.DLLEXPORT_FREESTRINGDATA),
                                                    CommonReturnCode.ErrorMappingAPI);
                    }


                    // versionPtr and versionLen are written by the export. The pointer stays
                    // IntPtr.Zero if nothing is written, and the finally check relies on that.
                    commonReturnCode = (CommonReturnCode)_GetFileVersionDelegate(filePath,
                                                                                 out versionPtr,
                                                                                 out versionLen,
                                                                                 logFilePath);
                    if (commonReturnCode != CommonReturnCode.Success)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.DLLMETHODFAILED, SCardMWIntfRes.DLLEXPORT_GETFILEVERSION),
                                                   commonReturnCode);
                    }

                    // PtrToStringAnsi reads bytes until the first zero and returns null for a zero
                    // pointer. Null is turned into an empty string, so a successful call does not
                    // yield null.
                    outVersionNo = Marshal.PtrToStringAnsi(versionPtr);
                    if (outVersionNo == null)
                    {
                        outVersionNo = String.Empty;
                    }

                    // The out parameter is assigned only after conversion succeeds, so callers do
                    // not see a half-built value.
                    versionNo = outVersionNo;
                }
                catch (Exception ex)
                {
                    String logError = String.Empty;

                    //discard any output received from unmanaged code.
                    versionNo = String.Empty;

                    if (ex.GetType() == typeof(CommonException))
                    {
                        commonReturnCode = (ex as CommonException).returnCode;

                        logError = "Common Exception occurred - " + ex.Message;
                    }
                    else
                    {
                        // A code already cast from the export is kept if a later general exception
                        // occurs. Only a still-Success code becomes UnHandledException.
                        if (commonReturnCode == CommonReturnCode.Success)
                        {
                            commonReturnCode = CommonReturnCode.UnHandledException;
                        }

                        logError = "Exception occurred - " + ex.Message + ".";
                    }

                    LogManager.GetCurrentClassLogger()?.Error(logError);
                }
                finally
                {
                    // The buffer is released whether the call succeeded or failed, but only when
                    // the export actually returned one.
                    if ((_FreeStringDataDelegate != null) && (versionPtr != IntPtr.Zero))
                    {//free all unmanaged heap that we used
                        _FreeStringDataDelegate(ref versionPtr);
                    }
                }
            }
            return commonReturnCode;
        }

        /// <summary>
        /// Reads the answer-to-reset string for the card in readerName. Unlike GetFileVersion, this
        /// export reports plain error numbers: any non-zero value becomes UnSpecified, and
        /// Utilities.GetLastErrorMessage turns the number into text for the log only.
        /// </summary>
        protected override CommonReturnCode onCPPGetSmartCardATR(String readerName, out String ATR, String logFilePath)
        {
            CommonReturnCode commonReturnCode = CommonReturnCode.Success;

            ATR = String.Empty;

            IntPtr ATRPtr = IntPtr.Zero;
            uint ATRLen = 0;

            // Raw export result, where 0 means success. In this method it is never cast to
            // CommonReturnCode.
            int cppDLLRetCode = 0;

            String outATR = String.Empty;

            lock (_guard)
            {
                try
                {
                    // A null, empty or white-space reader name is refused with InvalidArgs before
                    // the library state is checked.
                    if (String.IsNullOrWhiteSpace(readerName))
                    {
                        throw new CommonException(SCardMWIntfRes.READERNAMEINVALID,
                                                    CommonReturnCode.InvalidArgs);
                    }

                    if ((_hModule == IntPtr.Zero) || (_libraryLoaded != true))
                    {
                        throw new CommonException(SCardMWIntfRes.CMSDLLNOTINITIALIZED,
                                                    CommonReturnCode.LibNotInitialized);
                    }

                    if (_GetSCardATRDelegate == null)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.DELEGATETOCPPFUNCINVALID, SCardMWIntfRes.DLLEXPORT_GETSCARDATR),
                                                    CommonReturnCode.ErrorMappingAPI);
                    }

                    // Checked before the call because the ATR comes back in a library buffer that
                    // must be released through this delegate.
                    if (_FreeStringDataDelegate == null)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.DELEGATETOCPPFUNCINVALID, SCardMWIntfRes.DLLEXPORT_FREESTRINGDATA),
                                                    CommonReturnCode.ErrorMappingAPI);
                    }

                    cppDLLRetCode = _GetSCardATRDelegate(readerName,
                                                         out ATRPtr,
                                                         out ATRLen,
                                                         logFilePath);
                    // Example: an export result of 5 becomes UnSpecified for the caller, while the
                    // logged message carries the text that GetLastErrorMessage gives for 5.
                    if (cppDLLRetCode != 0)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.DLLMETHODFAILEDEX, SCardMWIntfRes.DLLEXPORT_GETSCARDATR, Utilities.GetLastErrorMessage(cppDLLRetCode)),
                                                   CommonReturnCode.UnSpecified);
                    }

                    // The reported length is ignored. The string ends at the first zero byte, and
                    // a zero pointer becomes an empty string.
                    outATR = Marshal.PtrToStringAnsi(ATRPtr);
                    if (outATR == null)
                    {
                        outATR = String.Empty;
                    }
                    ATR = outATR;
                }
                catch (Exception ex)
                {
                    String logError = String.Empty;

                    //discard any output received from unmanaged code.
                    ATR = String.Empty;

                    if (ex.GetType() == typeof(CommonException))
                    {
                        commonReturnCode = (ex as CommonException).returnCode;

                        logError = "Common Exception occurred - " + ex.Message;
                    }
                    else
                    {
                        if (commonReturnCode == CommonReturnCode.Success)
                        {
                            commonReturnCode = CommonReturnCode.UnHandledException;
                        }

                        logError = "Exception occurred - " + ex.Message + ".";
                    }

                    LogManager.GetCurrentClassLogger()?.Error(logError);
                }
                finally
                {
                    // Released even when conversion or an earlier check failed, provided the
                    // export returned a buffer.
                    if ((_FreeStringDataDelegate != null) && (ATRPtr != IntPtr.Zero))
                    {//free all unmanaged heap that we used
                        _FreeStringDataDelegate(ref ATRPtr);
                    }
                }
            }
            return commonReturnCode;
        }

        /// <summary>
        /// Lists reader names. It takes a native array of C string pointers and its count, converts
        /// them with UnmanagedMemoryUtils.IntPtrOfCPtrPtrToStringArray, and releases the native
        /// array afterwards.
        /// </summary>
        protected override CommonReturnCode onCPPGetListOfSmartCardReaders(out List<String> cardReaders,
                                                                           String logFilePath)
        {
            CommonReturnCode commonReturnCode = CommonReturnCode.Success;
            // Export result in the error-number style: 0 is success, and anything else is reported
            // as UnSpecified.
            int cppDLLRetCode = 0;
            //parameters to invoke CMSDLL GetListOfSmartCardReaders
            IntPtr readersList = IntPtr.Zero;
            List<String> outReaders = null;
            uint readerNumber = 0;

            // Starts as null, and stays null on success when the library reports no readers.
            cardReaders = null;
            lock (_guard)
            {
                try
                {
                    // This wrapper has no argument to check, so the library state is its first
                    // check.
                    if ((_hModule == IntPtr.Zero) || (_libraryLoaded != true))
                    {
                        throw new CommonException(SCardMWIntfRes.CMSDLLNOTINITIALIZED,
                                                    CommonReturnCode.LibNotInitialized);
                    }

                    if (_GetListOfSmartCardReadersDelegate == null)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.DELEGATETOCPPFUNCINVALID, SCardMWIntfRes.DLLEXPORT_GETLISTOFSMARTCARDREADERS),
                                                    CommonReturnCode.ErrorMappingAPI);
                    }

                    // The pointer-array release export must be bound before the call, because the
                    // reader list comes back as a library-owned array.
                    if (_FreeAllocatedStringArrayDelegate == null)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.DELEGATETOCPPFUNCINVALID, SCardMWIntfRes.DLLEXPORT_FREEALLOCATEDSTRINGARRAY),
                                                     CommonReturnCode.ErrorMappingAPI);
                    }

                    cppDLLRetCode = _GetListOfSmartCardReadersDelegate(out readersList,
                                                                       out readerNumber,
                                                                       logFilePath);

                    if (cppDLLRetCode != 0)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.DLLMETHODFAILEDEX, SCardMWIntfRes.DLLEXPORT_GETLISTOFSMARTCARDREADERS, Utilities.GetLastErrorMessage(cppDLLRetCode)),
                                                   CommonReturnCode.UnSpecified);
                    }

                    // Conversion runs only when both the pointer and the count are non-zero.
                    // Example: a count of 0 returns Success with cardReaders null, so callers must
                    // handle a null list.
                    if ((readersList != IntPtr.Zero) && (readerNumber != 0))
                    {
                        // The uint count is cast to int for the conversion. When the helper fails,
                        // its code is replaced by UnSpecified.
                        commonReturnCode = UnmanagedMemoryUtils.IntPtrOfCPtrPtrToStringArray(readersList, (int)readerNumber, out outReaders);
                        if (commonReturnCode != CommonReturnCode.Success)
                        {
                            throw new CommonException(SCardMWIntfRes.INTPTRCPPARRAYTOSTRCONVERTFAIL,
                                                      CommonReturnCode.UnSpecified);
                        }
                    }
                    //assign all output parameters...

                    cardReaders = outReaders;
                }
                catch (Exception ex)
                {
                    String logError = String.Empty;

                    //discard any output received from unmanaged code.
                    cardReaders = null;

                    if (ex.GetType() == typeof(CommonException))
                    {
                        commonReturnCode = (ex as CommonException).returnCode;

                        logError = "Common Exception occurred - " + ex.Message;
                    }
                    else
                    {
                        if (commonReturnCode == CommonReturnCode.Success)
                        {
                            commonReturnCode = CommonReturnCode.UnHandledException;
                        }

                        logError = "Exception occurred - " + ex.Message + ".";
                    }

                    LogManager.GetCurrentClassLogger()?.Error(logError);
                }
                finally
                {
                    // The pointer array goes back through the library's own export whenever one
                    // was returned, including after a failed conversion.
                    if ((_FreeAllocatedStringArrayDelegate != null) && (readersList != IntPtr.Zero))
                    {//free all unmanaged heap that we used
                        _FreeAllocatedStringArrayDelegate(ref readersList);
                    }
                }
            }
            return commonReturnCode;
        }

        /// <summary>
        /// Reads the card serial number for readerName. It uses the same error-number handling and
        /// string conversion as onCPPGetSmartCardATR.
        /// </summary>
        protected override CommonReturnCode onCPPGetSmartCardSerialNumber(String readerName,
                                                        out String cardSerialNo,
                                                        String logFilePath)
        {
            CommonReturnCode commonReturnCode = CommonReturnCode.Success;

            // Empty rather than null on every return path.
            cardSerialNo = String.Empty;

            IntPtr cardSerialNoPtr = IntPtr.Zero;
            uint cardSerialNoLen = 0;

            int cppDLLRetCode = 0;

            String outCardSerialNo = String.Empty;

            lock (_guard)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(readerName))
                    {
                        throw new CommonException(SCardMWIntfRes.READERNAMEINVALID,
                                                  CommonReturnCode.InvalidArgs);
                    }

                    if ((_hModule == IntPtr.Zero) || (_libraryLoaded != true))
                    {
                        throw new CommonException(SCardMWIntfRes.CMSDLLNOTINITIALIZED,
                                                    CommonReturnCode.LibNotInitialized);
                    }

                    if (_GetSmartCardSerialNumberDelegate == null)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.DELEGATETOCPPFUNCINVALID, SCardMWIntfRes.DLLEXPORT_GETSMARTCARDSERIALNUMBER),
                                                    CommonReturnCode.ErrorMappingAPI);
                    }

                    if (_FreeStringDataDelegate == null)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.DELEGATETOCPPFUNCINVALID, SCardMWIntfRes.DLLEXPORT_FREESTRINGDATA),
                                                    CommonReturnCode.ErrorMappingAPI);
                    }

                    //invoke C++ function
                    cppDLLRetCode = _GetSmartCardSerialNumberDelegate(readerName,
                                                                      out cardSerialNoPtr,
                                                                      out cardSerialNoLen,
                                                                      logFilePath);
                    // Every non-zero export result is reported as UnSpecified. The specific number
                    // survives only in the log text.
                    if (cppDLLRetCode != 0)
                    {
                             throw new CommonException(String.Format(SCardMWIntfRes.DLLMETHODFAILEDEX, SCardMWIntfRes.DLLEXPORT_GETSMARTCARDSERIALNUMBER, Utilities.GetLastErrorMessage(cppDLLRetCode)),
                                                       CommonReturnCode.UnSpecified);
                    }

                    //convert output parameters to managed and assign...
                    outCardSerialNo = Marshal.PtrToStringAnsi(cardSerialNoPtr);
                    // A zero output pointer reaches the caller as an empty serial number with
                    // Success.
                    if (outCardSerialNo == null)
                    {
                        outCardSerialNo = String.Empty;
                    }

                    cardSerialNo = outCardSerialNo;
                }
                catch (Exception ex)
                {
                    String logError = String.Empty;

                    //discard any output received from unmanaged code.
                    cardSerialNo = String.Empty;

                    if (ex.GetType() == typeof(CommonException))
                    {
                        commonReturnCode = (ex as CommonException).returnCode;

                        logError = "Common Exception occurred - " + ex.Message;
                    }
                    else
                    {
                        if (commonReturnCode == CommonReturnCode.Success)
                        {
                            commonReturnCode = CommonReturnCode.UnHandledException;
                        }

                        logError = "Exception occurred - " + ex.Message + ".";
                    }

                    LogManager.GetCurrentClassLogger()?.Error(logError);
                }
                finally
                {
                    //these checks are a bit potentially tautological, so no need to log a missed call, as free delegate
                    //should have been mapped on loading.
                    if ((_FreeStringDataDelegate != null) && (cardSerialNoPtr != IntPtr.Zero))
                    {//free all unmanaged heap that we used
                        _FreeStringDataDelegate(ref cardSerialNoPtr);
                    }
                }
            }
            return commonReturnCode;
        }

        /// <summary>
        /// Creates a key pair of keySize in keyContainerName on the card and returns the
        /// certificate signing request text. keySize is passed on without a check, and the export's
        /// result is cast straight to CommonReturnCode.
        /// </summary>
        protected override CommonReturnCode onCPPCreateKeyPairAndCSR(String readerName,
                                                                     String keyContainerName,
                                                                     String userPin,
                                                                     String certType,
                                                                     uint keySize,
                                                                     String CDN,
                                                                     out String CSR,
                                                                     String logFilePath)
        {
            CommonReturnCode commonReturnCode = CommonReturnCode.Success;

            CSR = String.Empty;

            //parameters to invoke CMSDLL CreateKeyPairAndCSR
            IntPtr csrPtr = IntPtr.Zero;
            // Reported length of the CSR. It is not used, since the text is read up to its first
            // zero byte.
            uint csrLen = 0;///true length of data

            String outCSR = String.Empty;

            lock (_guard)
            {
                try
                {
                    // The string checks run in order, and the first blank one decides the message.
                    // Each of them returns InvalidArgs.
                    if (String.IsNullOrWhiteSpace(readerName))
                    {
                        throw new CommonException(SCardMWIntfRes.READERNAMEINVALID,
                                                  CommonReturnCode.InvalidArgs);
                    }

                    if (string.IsNullOrWhiteSpace(keyContainerName))
                    {
                        throw new CommonException(SCardMWIntfRes.KEYCONTAINERNAMEINVALID,
                                                  CommonReturnCode.InvalidArgs);
                    }

                    if (string.IsNullOrWhiteSpace(userPin))
                    {
                        throw new CommonException(SCardMWIntfRes.USERPININVALID,
                                                  CommonReturnCode.InvalidArgs);
                    }

                    if (string.IsNullOrWhiteSpace(certType))
                    {
                        throw new CommonException(SCardMWIntfRes.CERTTYPEINVALID,
                                                  CommonReturnCode.InvalidArgs);
                    }

                    if (String.IsNullOrWhiteSpace (CDN))
                    {
                        throw new CommonException(SCardMWIntfRes.CERTTYPEINVALID,
                                                  CommonReturnCode.InvalidArgs);
                    }

                    // The library state is checked only after every argument has passed.
                    if ((_hModule == IntPtr.Zero) || (_libraryLoaded != true))
                    {
                        throw new CommonException(SCardMWIntfRes.CMSDLLNOTINITIALIZED,
                                                    CommonReturnCode.LibNotInitialized);
                    }

                    if (_CreateKeyPairAndCSRDelegate == null)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.DELEGATETOCPPFUNCINVALID, SCardMWIntfRes.DLLEXPORT_CREATEKEYPAIRANDCSR),
                                                    CommonReturnCode.ErrorMappingAPI);
                    }

                    if (_FreeStringDataDelegate == null)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.DELEGATETOCPPFUNCINVALID, SCardMWIntfRes.DLLEXPORT_FREESTRINGDATA),
                                                    CommonReturnCode.ErrorMappingAPI);
                    }


                    // On success csrPtr holds the library's buffer, which is copied below and then
                    // released in finally.
                    commonReturnCode = (CommonReturnCode)_CreateKeyPairAndCSRDelegate(readerName,
                                                                                      keyContainerName,
                                                                                      userPin,
                                                                                      certType,
                                                                                      keySize,
                                                                                      CDN,
                                                                                      out csrPtr,
                                                                                      out csrLen,
                                                                                      logFilePath);
                    // Any result other than Success is returned to the caller unchanged as its
                    // CommonReturnCode, with the export name in the log.
                    if (commonReturnCode != CommonReturnCode.Success)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.DLLMETHODFAILED, SCardMWIntfRes.DLLEXPORT_CREATEKEYPAIRANDCSR),
                                                   commonReturnCode);
                    }

                    // A zero CSR pointer gives an empty CSR rather than null.
                    outCSR = Marshal.PtrToStringAnsi(csrPtr);
                    if (outCSR == null)
                    {
                        outCSR = String.Empty;
                    }

                    CSR = outCSR;
                }
                catch (Exception ex)
                {
                    String logError = String.Empty;

                    //discard any output received from unmanaged code.
                    CSR = String.Empty;

                    if (ex.GetType() == typeof(CommonException))
                    {
                        commonReturnCode = (ex as CommonException).returnCode;

                        logError = "Common Exception occurred - " + ex.Message;
                    }
                    else
                    {
                        if (commonReturnCode == CommonReturnCode.Success)
                        {
                            commonReturnCode = CommonReturnCode.UnHandledException;
                        }

                        logError = "Exception occurred - " + ex.Message + ".";
                    }

                    LogManager.GetCurrentClassLogger()?.Error(logError);
                }
                finally
                {
                    // The CSR buffer goes back to the library whether or not conversion succeeded.
                    if ((_FreeStringDataDelegate != null) && (csrPtr != IntPtr.Zero))
                    {//free all unmanaged heap that we used
                        _FreeStringDataDelegate(ref csrPtr);
                    }
                }
            }
            return commonReturnCode;

        }

        /// <summary>
        /// Removes every key container on the card in readerName using userPin. No buffer comes
        /// back, so no release delegate is needed or checked.
        /// </summary>
        protected override CommonReturnCode onCPPDeleteAllKeyContainers(String readerName,
                                                                        String userPin,
                                                                        String logFilePath)
        {
            CommonReturnCode commonReturnCode = CommonReturnCode.Success;
            lock (_guard)
            {
                try
                {
                    if (String.IsNullOrWhiteSpace(readerName))
                    {
                        throw new CommonException(SCardMWIntfRes.READERNAMEINVALID,
                                                  CommonReturnCode.InvalidArgs);
                    }

                    if (string.IsNullOrWhiteSpace(userPin))
                    {
                        throw new CommonException(SCardMWIntfRes.USERPININVALID,
                                                  CommonReturnCode.InvalidArgs);
                    }

                    if ((_hModule == IntPtr.Zero) || (_libraryLoaded != true))
                    {
                        throw new CommonException(SCardMWIntfRes.CMSDLLNOTINITIALIZED,
                                                    CommonReturnCode.LibNotInitialized);
                    }

                    if (_DeleteAllKeyContainersDelegate == null)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.DELEGATETOCPPFUNCINVALID, SCardMWIntfRes.DLLEXPORT_DELETEALLKEYCONTAINERS),
                                                    CommonReturnCode.ErrorMappingAPI);
                    }

                    // The export result is cast straight to CommonReturnCode.
                    commonReturnCode = (CommonReturnCode)_DeleteAllKeyContainersDelegate(readerName,
                                                                                         userPin,
                                                                                         logFilePath);

                    // NoCertificateFound is passed back without being thrown, so it is neither
                    // logged nor turned into another code. Callers receive it as a distinct
                    // non-Success result.
                    if (commonReturnCode != CommonReturnCode.Success)
                    {
                        if (commonReturnCode != CommonReturnCode.NoCertificateFound)
                        {
                            throw new CommonException(String.Format(SCardMWIntfRes.DLLMETHODFAILED, SCardMWIntfRes.DLLEXPORT_DELETEALLKEYCONTAINERS),
                                                       commonReturnCode);
                        }
                    }
                }
                catch (Exception ex)
                {
                    String logError = String.Empty;

                    if (ex.GetType() == typeof(CommonException))
                    {
                        commonReturnCode = (ex as CommonException).returnCode;

                        logError = "Common Exception occurred - " + ex.Message;
                    }
                    else
                    {
                        if (commonReturnCode == CommonReturnCode.Success)
                        {
                            commonReturnCode = CommonReturnCode.UnHandledException;
                        }

                        logError = "Exception occurred - " + ex.Message + ".";
                    }
                    // Every other failure, including argument and state errors, is logged before
                    // its code is returned.
                    LogManager.GetCurrentClassLogger()?.Error(logError);
                }
            }

            return commonReturnCode;
        }

        /// <summary>
        /// Copies certData into a buffer allocated by UnmanagedMemoryUtils and hands it, with its
        /// length, to the import export along with the names, PIN and certificate type. This
        /// wrapper owns that input buffer and frees it with UnmanagedMemoryUtils.FreeMemory, not
        /// through a library release export.
        /// </summary>
        protected override CommonReturnCode onCPPImportCertificate(String readerName,
                                                         String certificateName,
                                                         String keyContainerName,
                                                         String userPin,
                                                         CMSCertificateType certType,
                                                         byte[] certData,
                                                         String logFilePath)
        {
            CommonReturnCode commonReturnCode = CommonReturnCode.Success;
            // Stays IntPtr.Zero until allocation succeeds, so finally frees only a buffer that
            // exists.
            IntPtr certDataPtr = IntPtr.Zero;

            lock (_guard)
            {
                try
                {
                    if (String.IsNullOrWhiteSpace(readerName))
                    {
                        throw new CommonException(SCardMWIntfRes.READERNAMEINVALID,
                                                  CommonReturnCode.InvalidArgs);
                    }

                    if (string.IsNullOrWhiteSpace(keyContainerName))
                    {
                        throw new CommonException(SCardMWIntfRes.KEYCONTAINERNAMEINVALID,
                                                  CommonReturnCode.InvalidArgs);
                    }

                    if (string.IsNullOrWhiteSpace(userPin))
                    {
                        throw new CommonException(SCardMWIntfRes.USERPININVALID,
                                                  CommonReturnCode.InvalidArgs);
                    }

                    // UNKNOWN is the only certType value rejected here. Any other enum value goes
                    // through.
                    if (certType == CMSCertificateType.UNKNOWN)
                    {
                        throw new CommonException(SCardMWIntfRes.CERTTYPEINVALID,
                                                  CommonReturnCode.InvalidArgs);
                    }

                    // A null or zero-length array is refused, so the allocation below never asks
                    // for zero bytes.
                    if ((certData == null) || (certData.Length == 0))
                    {
                        throw new CommonException(SCardMWIntfRes.CERTDATAINVALID,
                                                  CommonReturnCode.InvalidArgs);
                    }

                    if ((_hModule == IntPtr.Zero) || (_libraryLoaded != true))
                    {
                        throw new CommonException(SCardMWIntfRes.CMSDLLNOTINITIALIZED,
                                                    CommonReturnCode.LibNotInitialized);
                    }

                    if (_ImportCertificateDelegate == null)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.DELEGATETOCPPFUNCINVALID, SCardMWIntfRes.DLLEXPORT_IMPORTCERTIFICATE),
                                                    CommonReturnCode.ErrorMappingAPI);
                    }

                    // Example: a 1,200-byte certificate gets a 1,200-byte buffer and is passed
                    // with length 1,200 cast to uint.
                    certDataPtr = UnmanagedMemoryUtils.AllocateMemory(certData.Length);
                    if (certDataPtr == IntPtr.Zero)
                    {
                        // Allocation failure is reported with ErrorMappingAPI, the same code used
                        // for unbound delegates.
                        throw new CommonException(SCardMWIntfRes.ALLOCATEMEMORYFAIL,
                                                  CommonReturnCode.ErrorMappingAPI);
                    }

                    // The copy must finish before the export runs, since the export reads from
                    // this buffer.
                    Marshal.Copy(certData, 0, certDataPtr, certData.Length);

                    commonReturnCode = (CommonReturnCode)_ImportCertificateDelegate(readerName,
                                                                                    certificateName,
                                                                                    keyContainerName,
                                                                                    userPin,
                                                                                    certType,
                                                                                    certDataPtr,
                                                                                    (uint)certData.Length,
                                                                                    logFilePath);

                    // Any non-Success result from the export is thrown, logged and returned as it
                    // is.
                    if (commonReturnCode != CommonReturnCode.Success)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.DLLMETHODFAILED, SCardMWIntfRes.DLLEXPORT_IMPORTCERTIFICATE),
                                                  commonReturnCode);
                    }
                }
                catch (Exception ex)
                {
                    String logError = String.Empty;

                    if (ex.GetType() == typeof(CommonException))
                    {
                        commonReturnCode = (ex as CommonException).returnCode;

                        logError = "Common Exception occurred - " + ex.Message;
                    }
                    else
                    {
                        if (commonReturnCode == CommonReturnCode.Success)
                        {
                            commonReturnCode = CommonReturnCode.UnHandledException;
                        }

                        logError = "Exception occurred - " + ex.Message + ".";
                    }
                    LogManager.GetCurrentClassLogger()?.Error(logError);
                }
                finally
                {
                    // The input buffer is freed on every path once it exists, including when the
                    // export fails.
                    if (certDataPtr != IntPtr.Zero)
                    {
                        UnmanagedMemoryUtils.FreeMemory(ref certDataPtr);
                    }
                }
            }

            return commonReturnCode;
        }

        /// <summary>
        /// Searches the card in readerName for a certificate matching searchDN and returns its
        /// subject string and raw bytes. Both come back in library buffers, which are copied to
        /// managed memory and then each released with the string-free export.
        /// </summary>
        protected override CommonReturnCode onCPPGetNHSCertDetails(String readerName,
                                                                   String searchDN,
                                                                   out String outSubject,
                                                                   out byte[] certificateData,
                                                                   String logFilePath)
        {
            CommonReturnCode commonReturnCode = CommonReturnCode.Success;

            IntPtr subjPtr = IntPtr.Zero;
            IntPtr certdataPtr = IntPtr.Zero;

            uint subjLen = 0;
            uint certdataLen = 0;

            string subj = string.Empty;
            byte[] certdata = null;

            // Both outputs start empty or null and are set together at the end, so a caller does
            // not get a subject without its data.
            outSubject = string.Empty;

            certificateData = null;

            lock (_guard)
            {
                try
                {
                    if (String.IsNullOrWhiteSpace(readerName))
                    {
                        throw new CommonException(SCardMWIntfRes.READERNAMEINVALID,
                                                  CommonReturnCode.InvalidArgs);
                    }

                    if (String.IsNullOrWhiteSpace(searchDN))
                    {
                        throw new CommonException(SCardMWIntfRes.SEARCHDNINVALID,
                                                  CommonReturnCode.InvalidArgs);
                    }

                    if ((_hModule == IntPtr.Zero) || (_libraryLoaded != true))
                    {
                        throw new CommonException(SCardMWIntfRes.CMSDLLNOTINITIALIZED,
                                                    CommonReturnCode.LibNotInitialized);
                    }

                    if (_GetNHSCertDetailsDelegate == null)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.DELEGATETOCPPFUNCINVALID, SCardMWIntfRes.DLLEXPORT_GETNHSCERTDETAILS),
                                                    CommonReturnCode.ErrorMappingAPI);
                    }

                    if(_FreeStringDataDelegate == null)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.DELEGATETOCPPFUNCINVALID, SCardMWIntfRes.DLLEXPORT_FREESTRINGDATA),
                                                    CommonReturnCode.ErrorMappingAPI);
                    }

                    // The DN length passed is searchDN.Length, a count of UTF-16 characters in the
                    // managed string. Example: "CN=A" is passed with length 4. The outputs are
                    // ordered subject first, then certificate data, the reverse of
                    // onCPPGetCertificateByKeyContainerName.
                    commonReturnCode = (CommonReturnCode)_GetNHSCertDetailsDelegate(readerName,
                                                                                    searchDN,
                                                                                    (uint)searchDN.Length,
                                                                                    out subjPtr,
                                                                                    out subjLen,
                                                                                    out certdataPtr,
                                                                                    out certdataLen,
                                                                                    logFilePath);

                    if (commonReturnCode != CommonReturnCode.Success)
                    {
                        throw new CommonException(string.Format(SCardMWIntfRes.DLLMETHODFAILED, SCardMWIntfRes.DLLEXPORT_GETNHSCERTDETAILS),
                                                   commonReturnCode);
                    }

                    // The subject is read up to its first zero byte, and subjLen is not used.
                    subj = Marshal.PtrToStringAnsi(subjPtr);

                    if (subj == null)
                    {
                        throw new CommonException(SCardMWIntfRes.PTRTOSTRMARSHFAIL,
                                                  commonReturnCode);
                    }

                    // The managed array has exactly the reported length, and the copy takes that
                    // many bytes. A zero data pointer with a non-zero length makes Marshal.Copy
                    // throw, which is reported as UnHandledException.
                    certdata = new byte[certdataLen];
                    Marshal.Copy(certdataPtr, certdata, 0, (int)certdataLen);

                    if (certdata == null)
                    {
                        throw new CommonException(SCardMWIntfRes.MARSHCOPYBYTEARRAYFAIL,
                                                  commonReturnCode);
                    }

                    outSubject = subj;
                    certificateData = certdata;
                }
                catch (Exception ex)
                {
                    String logError = String.Empty;

                    // Both outputs are reset so a call that fails part way returns neither a
                    // subject nor certificate bytes.
                    outSubject = String.Empty;
                    certificateData = null;

                    if (ex.GetType() == typeof(CommonException))
                    {
                        commonReturnCode = (ex as CommonException).returnCode;

                        logError = "Common Exception occurred - " + ex.Message;
                    }
                    else
                    {
                        if (commonReturnCode == CommonReturnCode.Success)
                        {
                            commonReturnCode = CommonReturnCode.UnHandledException;
                        }

                        logError = "Exception occurred - " + ex.Message + ".";
                    }

                    LogManager.GetCurrentClassLogger()?.Error(logError);
                }
                finally
                {
                    // The two buffers are released independently, certificate data first, each
                    // only if the export returned it, and their lengths are cleared with them.
                    if ((_FreeStringDataDelegate != null) && (certdataPtr != IntPtr.Zero))
                    {
                        _FreeStringDataDelegate(ref certdataPtr);
                        certdataLen = 0;
                    }
                    if ((_FreeStringDataDelegate != null) && (subjPtr != IntPtr.Zero))
                    {
                        _FreeStringDataDelegate(ref subjPtr);
                        subjLen = 0;
                    }
                }
            }

            return commonReturnCode;
        }

        /// <summary>
        /// Deletes the single key container keyContainerName using pinCode. Unlike
        /// onCPPDeleteAllKeyContainers, every non-Success result, NoCertificateFound included, is
        /// thrown and logged.
        /// </summary>
        protected override CommonReturnCode onCPPDeleteByKeyContainerName(String readerName,
                                                                          String pinCode,
                                                                          String keyContainerName,
                                                                          String logFilePath)
        {
            CommonReturnCode commonReturnCode = CommonReturnCode.Success;

            lock (_guard)
            {
                try
                {
                    if (String.IsNullOrWhiteSpace(readerName))
                    {
                        throw new CommonException(SCardMWIntfRes.READERNAMEINVALID,
                                                  CommonReturnCode.InvalidArgs);
                    }

                    // A blank PIN is reported with the user-PIN message.
                    if (String.IsNullOrWhiteSpace(pinCode))
                    {
                        throw new CommonException(SCardMWIntfRes.USERPININVALID,
                                                  CommonReturnCode.InvalidArgs);
                    }

                    if (String.IsNullOrWhiteSpace(keyContainerName))
                    {
                        throw new CommonException(SCardMWIntfRes.KEYCONTAINERNAMEINVALID,
                                                  CommonReturnCode.InvalidArgs);
                    }

                    if ((_hModule == IntPtr.Zero) || (_libraryLoaded != true))
                    {
                        throw new CommonException(SCardMWIntfRes.CMSDLLNOTINITIALIZED,
                                                    CommonReturnCode.LibNotInitialized);
                    }

                    if (_DeleteByKeyContainerNameDelegate == null)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.DELEGATETOCPPFUNCINVALID, SCardMWIntfRes.DLLEXPORT_DELETEBYKEYCONTAINERNAME),
                                                    CommonReturnCode.ErrorMappingAPI);
                    }

                    // The export result is cast straight to CommonReturnCode, and no buffer is
                    // returned.
                    commonReturnCode = (CommonReturnCode)_DeleteByKeyContainerNameDelegate(readerName,
                                                                                           pinCode,
                                                                                           keyContainerName,
                                                                                           logFilePath);
                    if (commonReturnCode != CommonReturnCode.Success)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.DLLMETHODFAILED, SCardMWIntfRes.DLLEXPORT_DELETEBYKEYCONTAINERNAME),
                                                   commonReturnCode);
                    }
                }
                catch (Exception ex)
                {
                    String logError = String.Empty;

                    if (ex.GetType() == typeof(CommonException))
                    {
                        commonReturnCode = (ex as CommonException).returnCode;

                        logError = "Common Exception occurred - " + ex.Message;
                    }
                    else
                    {
                        if (commonReturnCode == CommonReturnCode.Success)
                        {
                            commonReturnCode = CommonReturnCode.UnHandledException;
                        }

                        logError = "Exception occurred - " + ex.Message + ".";
                    }

                    LogManager.GetCurrentClassLogger()?.Error(logError);
                }

            }

            return commonReturnCode;
        }

        /// <summary>
        /// Reads the certificate and subject stored under keyContainerName, which needs pinNumber.
        /// The export writes the certificate buffer and length first and the subject second, the
        /// opposite order to the search-by-DN export.
        /// </summary>
        protected override CommonReturnCode onCPPGetCertificateByKeyContainerName(String readerName,
                                                                                  String keyContainerName,
                                                                                  String pinNumber,
                                                                                  out byte[] certificateData,
                                                                                  out String subjectBuffer,
                                                                                  String logFilePath)
        {
            CommonReturnCode commonReturnCode = CommonReturnCode.Success;

            certificateData = null;
            subjectBuffer = String.Empty;

            IntPtr certDataPtr = IntPtr.Zero;
            uint certDataLen = 0;

            IntPtr subjPtr = IntPtr.Zero;
            uint subjLen = 0;

            String subject = string.Empty;
            byte[] certData = null;

            lock (_guard)
            {
                try
                {
                    if (String.IsNullOrWhiteSpace(readerName))
                    {
                        throw new CommonException(SCardMWIntfRes.READERNAMEINVALID,
                                                  CommonReturnCode.InvalidArgs);
                    }

                    if (String.IsNullOrWhiteSpace(keyContainerName))
                    {
                        throw new CommonException(SCardMWIntfRes.KEYCONTAINERNAMEINVALID,
                                                  CommonReturnCode.InvalidArgs);
                    }

                    if (String.IsNullOrWhiteSpace(pinNumber))
                    {
                        throw new CommonException(SCardMWIntfRes.USERPININVALID,
                                                  CommonReturnCode.InvalidArgs);
                    }

                    if ((_hModule == IntPtr.Zero) || (_libraryLoaded != true))
                    {
                        throw new CommonException(SCardMWIntfRes.CMSDLLNOTINITIALIZED,
                                                    CommonReturnCode.LibNotInitialized);
                    }

                    // Only the operation delegate is checked before the call. The string-free
                    // delegate is tested in finally before each release.
                    if (_GetCertificateByKeyContainerNameDelegate == null)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.DELEGATETOCPPFUNCINVALID, SCardMWIntfRes.DLLEXPORT_GETCERTIFICATEBYKEYCONTAINERNAME),
                                                    CommonReturnCode.ErrorMappingAPI);
                    }

                    commonReturnCode = (CommonReturnCode)_GetCertificateByKeyContainerNameDelegate(readerName,
                                                                                                   keyContainerName,
                                                                                                   pinNumber,
                                                                                                   out certDataPtr,
                                                                                                   out certDataLen,
                                                                                                   out subjPtr,
                                                                                                   out subjLen,
                                                                                                   logFilePath);

                    if (commonReturnCode != CommonReturnCode.Success)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.DLLMETHODFAILED, SCardMWIntfRes.DLLEXPORT_GETCERTIFICATEBYKEYCONTAINERNAME),
                                                   commonReturnCode);
                    }

                    // A zero subject pointer is turned into an exception here instead of an empty
                    // string.
                    subject = Marshal.PtrToStringAnsi(subjPtr);
                    if (subject == null)
                    {
                        throw new CommonException(SCardMWIntfRes.PTRTOSTRMARSHFAIL,
                                                  commonReturnCode);
                    }

                    // Copies certDataLen bytes into a new array of that length. A zero data
                    // pointer with a non-zero length makes Marshal.Copy throw, which ends as
                    // UnHandledException.
                    certData = new byte[certDataLen];
                    Marshal.Copy(certDataPtr, certData, 0, (int)certDataLen);

                    if (certData == null)
                    {
                        throw new CommonException(SCardMWIntfRes.MARSHCOPYBYTEARRAYFAIL,
                                                  commonReturnCode);
                    }

                    // Outputs are set only after both conversions succeed.
                    subjectBuffer = subject;
                    certificateData = certData;
                }
                catch (Exception ex)
                {
                    String logError = String.Empty;
                    certificateData = null;
                    subjectBuffer = String.Empty;

                    if (ex.GetType() == typeof(CommonException))
                    {
                        commonReturnCode = (ex as CommonException).returnCode;

                        logError = "Common Exception occurred - " + ex.Message;
                    }
                    else
                    {
                        if (commonReturnCode == CommonReturnCode.Success)
                        {
                            commonReturnCode = CommonReturnCode.UnHandledException;
                        }

                        logError = "Exception occurred - " + ex.Message + ".";
                    }

                    LogManager.GetCurrentClassLogger()?.Error(logError);
                }
                finally
                {
                    // Each returned buffer goes back through the string-free export, the
                    // certificate data first and then the subject.
                    if ((_FreeStringDataDelegate != null) && (certDataPtr != IntPtr.Zero))
                    {
                        _FreeStringDataDelegate(ref certDataPtr);
                        certDataLen = 0;
                    }

                    if ((_FreeStringDataDelegate != null) && (subjPtr != IntPtr.Zero))
                    {
                        _FreeStringDataDelegate(ref subjPtr);
                        subjLen = 0;
                    }
                }
            }

            return commonReturnCode;
        }

        /// <summary>
        /// Lists the key container names on the card. The export result is cast to
        /// CommonReturnCode, and on success the native string array is converted as in
        /// onCPPGetListOfSmartCardReaders and then released.
        /// </summary>
        protected override CommonReturnCode onCPPEnumerateKeyContainers(String readerName,
                                                                        out List<String> keyContainers,
                                                                        String logFilePath)
        {
            CommonReturnCode commonReturnCode = CommonReturnCode.Success;
            IntPtr keyContainersPtr = IntPtr.Zero;
            uint keyContainersNum = 0;

            keyContainers = null;

            List<String> outKeyContainers = null;

            lock (_guard)
            {
                try
                {
                    if (String.IsNullOrWhiteSpace(readerName))
                    {
                        throw new CommonException(SCardMWIntfRes.READERNAMEINVALID,
                                                  CommonReturnCode.InvalidArgs);
                    }

                    if ((_hModule == IntPtr.Zero) || (_libraryLoaded != true))
                    {
                        throw new CommonException(SCardMWIntfRes.CMSDLLNOTINITIALIZED,
                                                    CommonReturnCode.LibNotInitialized);
                    }

                    if (_EnumerateKeyContainersDelegate == null)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.DELEGATETOCPPFUNCINVALID, SCardMWIntfRes.DLLEXPORT_ENUMERATEKEYCONTAINERS),
                                                    CommonReturnCode.ErrorMappingAPI);
                    }

                    if (_FreeAllocatedStringArrayDelegate == null)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.DELEGATETOCPPFUNCINVALID, SCardMWIntfRes.DLLEXPORT_FREEALLOCATEDSTRINGARRAY),
                                                     CommonReturnCode.ErrorMappingAPI);
                    }

                    commonReturnCode = (CommonReturnCode)_EnumerateKeyContainersDelegate(readerName,
                                                                                         out keyContainersPtr,
                                                                                         out keyContainersNum,
                                                                                         logFilePath);

                    if (commonReturnCode != CommonReturnCode.Success)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.DLLMETHODFAILED, SCardMWIntfRes.DLLEXPORT_ENUMERATEKEYCONTAINERS),
                                                   commonReturnCode);
                    }

                    // Three outcomes follow a successful export. When both the pointer and the
                    // count are set, the names are converted. When both are zero,
                    // NoCertificateFound is reported with a null list. When one is zero and the
                    // other is not, Success is kept with a null list.
                    if ((keyContainersPtr != IntPtr.Zero) && (keyContainersNum != 0))
                    {
                        commonReturnCode = UnmanagedMemoryUtils.IntPtrOfCPtrPtrToStringArray(keyContainersPtr, (int)keyContainersNum, out outKeyContainers);
                        if (commonReturnCode != CommonReturnCode.Success)
                        {
                            throw new CommonException(SCardMWIntfRes.INTPTRCPPARRAYTOSTRCONVERTFAIL,
                                                      CommonReturnCode.UnSpecified);
                        }
                    }
                    else if ((keyContainersPtr == IntPtr.Zero) && (keyContainersNum == 0))
                    {
                        // NoCertificateFound is returned without an exception, so it is not
                        // logged. Example: the export returns Success with a zero pointer and a
                        // count of 0, and the caller gets NoCertificateFound and a null list.
                        commonReturnCode = CommonReturnCode.NoCertificateFound;
                    }

                    keyContainers = outKeyContainers;
                }
                catch (Exception ex)
                {
                    String logError = String.Empty;

                    //discard any output received from unmanaged code.
                    keyContainers = null;

                    if (ex.GetType() == typeof(CommonException))
                    {
                        commonReturnCode = (ex as CommonException).returnCode;

                        logError = "Common Exception occurred - " + ex.Message;
                    }
                    else
                    {
                        if (commonReturnCode == CommonReturnCode.Success)
                        {
                            commonReturnCode = CommonReturnCode.UnHandledException;
                        }

                        logError = "Exception occurred - " + ex.Message + ".";
                    }

                    LogManager.GetCurrentClassLogger()?.Error(logError);
                }
                finally
                {
                    // The array is released whenever one was returned, even after a failed
                    // conversion.
                    if ((_FreeAllocatedStringArrayDelegate != null) && (keyContainersPtr != IntPtr.Zero))
                    {//free all unmanaged heap that we used
                        _FreeAllocatedStringArrayDelegate(ref keyContainersPtr);
                    }
                }

            }

            return commonReturnCode;
        }

        /// <summary>
        /// Checks pinNumber for userType on the card and reports the retry count the export gives
        /// back. retries is a ref parameter, but its incoming value is overwritten with -1 at once
        /// and never read.
        /// </summary>
        protected override CommonReturnCode onCPPValidateSmartCardPin(String readerName,
                                                                      String userType,
                                                                      String pinNumber,
                                                                      ref int retries,
                                                                      String logFilePath)
        {
            CommonReturnCode commonReturnCode = CommonReturnCode.Success;
            retries = -1;
            // Stays -1 unless the export writes it, so callers see -1 when a check failed before
            // the export ran.
            int outRetries = -1;
            lock (_guard)
            {
                try
                {
                    if (String.IsNullOrWhiteSpace(readerName))
                    {
                        throw new CommonException(SCardMWIntfRes.READERNAMEINVALID,
                                                  CommonReturnCode.InvalidArgs);
                    }

                    if (String.IsNullOrWhiteSpace(userType))
                    {
                        throw new CommonException(SCardMWIntfRes.USERTYPEINVALID,
                                                  CommonReturnCode.InvalidArgs);
                    }

                    if (String.IsNullOrWhiteSpace(pinNumber))
                    {
                        throw new CommonException(SCardMWIntfRes.USERPININVALID,
                                                  CommonReturnCode.InvalidArgs);
                    }

                    if ((_hModule == IntPtr.Zero) || (_libraryLoaded != true))
                    {
                        throw new CommonException(SCardMWIntfRes.CMSDLLNOTINITIALIZED,
                                                    CommonReturnCode.LibNotInitialized);
                    }

                    if (_ValidateSmartCardPinDelegate == null)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.DELEGATETOCPPFUNCINVALID, SCardMWIntfRes.DLLEXPORT_VALIDATESMARTCARDPIN),
                                                  CommonReturnCode.ErrorMappingAPI);
                    }

                    // The export writes its count through outRetries before the wrapper decides on
                    // success or failure.
                    commonReturnCode = (CommonReturnCode)_ValidateSmartCardPinDelegate(readerName,
                                                                        userType,
                                                                        pinNumber,
                                                                        out outRetries,
                                                                        logFilePath);
                    if (commonReturnCode != CommonReturnCode.Success)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.DLLMETHODFAILED, SCardMWIntfRes.DLLEXPORT_VALIDATESMARTCARDPIN),
                                                   commonReturnCode);
                    }

                    // Copies the count on success. The finally block copies it again for the
                    // failure paths.
                    retries = outRetries;

                }
                catch (Exception ex)
                {
                    String logError = String.Empty;

                    if (ex.GetType() == typeof(CommonException))
                    {
                        commonReturnCode = (ex as CommonException).returnCode;

                        logError = "Common Exception occurred - " + ex.Message;
                    }
                    else
                    {
                        if (commonReturnCode == CommonReturnCode.Success)
                        {
                            commonReturnCode = CommonReturnCode.UnHandledException;
                        }

                        logError = "Exception occurred - " + ex.Message + ".";
                    }

                    LogManager.GetCurrentClassLogger()?.Error(logError);
                }
                finally
                {
                    // Copies the export's count back even after a failed validation. Example: if
                    // the export fails but writes 2 to its out count, the caller gets the failure
                    // code and retries 2. A blank PIN returns InvalidArgs with retries -1.
                    retries = outRetries;
                }
            }

            return commonReturnCode;
        }

        /// <summary>
        /// Changes the user PIN from currentPin to newPin after checking that both are non-blank.
        /// No output is returned and no buffer is released.
        /// </summary>
        protected override CommonReturnCode onCPPChangeSmartCardUserPin(String readerName,
                                                                        String currentPin,
                                                                        String newPin,
                                                                        String logFilePath)
        {
            CommonReturnCode commonReturnCode = CommonReturnCode.Success;

            lock (_guard)
            {
                try
                {
                    if (String.IsNullOrWhiteSpace(readerName))
                    {
                        throw new CommonException(SCardMWIntfRes.READERNAMEINVALID,
                                                  CommonReturnCode.InvalidArgs);
                    }

                    if (String.IsNullOrWhiteSpace(currentPin))
                    {
                        throw new CommonException(SCardMWIntfRes.CURRENTPININVALID,
                                                  CommonReturnCode.InvalidArgs);
                    }

                    if (String.IsNullOrWhiteSpace(newPin))
                    {
                        throw new CommonException(SCardMWIntfRes.NEWPININVALID,
                                                  CommonReturnCode.InvalidArgs);
                    }

                    if ((_hModule == IntPtr.Zero) || (_libraryLoaded != true))
                    {
                        throw new CommonException(SCardMWIntfRes.CMSDLLNOTINITIALIZED,
                                                    CommonReturnCode.LibNotInitialized);
                    }

                    if (_ChangeSmartCardUserPinDelegate == null)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.DELEGATETOCPPFUNCINVALID, SCardMWIntfRes.DLLEXPORT_CHANGESMARTCARDUSERPIN),
                                                  CommonReturnCode.ErrorMappingAPI);
                    }

                    // The returned code is cast from the export's int. The PINs are passed as
                    // given, with no length or format check here.
                    commonReturnCode = (CommonReturnCode)_ChangeSmartCardUserPinDelegate(readerName,
                                                                                         currentPin,
                                                                                         newPin,
                                                                                         logFilePath);

                    if (commonReturnCode != CommonReturnCode.Success)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.DLLMETHODFAILED, SCardMWIntfRes.DLLEXPORT_CHANGESMARTCARDUSERPIN),
                                                   commonReturnCode);
                    }
                }
                catch (Exception ex)
                {
                    String logError = String.Empty;

                    if (ex.GetType() == typeof(CommonException))
                    {
                        commonReturnCode = (ex as CommonException).returnCode;

                        logError = "Common Exception occurred - " + ex.Message;
                    }
                    else
                    {
                        if (commonReturnCode == CommonReturnCode.Success)
                        {
                            commonReturnCode = CommonReturnCode.UnHandledException;
                        }

                        logError = "Exception occurred - " + ex.Message + ".";
                    }

                    LogManager.GetCurrentClassLogger()?.Error(logError);
                }

            }

            return commonReturnCode;
        }

        /// <summary>
        /// Same flow as onCPPChangeSmartCardUserPin, but against the admin-PIN export. The messages
        /// for blank PINs are shared with it.
        /// </summary>
        protected override CommonReturnCode onCPPChangeSmartCardAdminPin(String readerName,
                                                                         String currentPin,
                                                                         String newPin,
                                                                         String logFilePath)
        {
            CommonReturnCode commonReturnCode = CommonReturnCode.Success;

            lock (_guard)
            {
                try
                {
                    if (String.IsNullOrWhiteSpace(readerName))
                    {
                        throw new CommonException(SCardMWIntfRes.READERNAMEINVALID,
                                                  CommonReturnCode.InvalidArgs);
                    }

                    if (String.IsNullOrWhiteSpace(currentPin))
                    {
                        throw new CommonException(SCardMWIntfRes.CURRENTPININVALID,
                                                  CommonReturnCode.InvalidArgs);
                    }

                    if (String.IsNullOrWhiteSpace(newPin))
                    {
                        throw new CommonException(SCardMWIntfRes.NEWPININVALID,
                                                  CommonReturnCode.InvalidArgs);
                    }

                    if ((_hModule == IntPtr.Zero) || (_libraryLoaded != true))
                    {
                        throw new CommonException(SCardMWIntfRes.CMSDLLNOTINITIALIZED,
                                                    CommonReturnCode.LibNotInitialized);
                    }

                    if (_ChangeSmartCardAdminPinDelegate == null)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.DELEGATETOCPPFUNCINVALID, SCardMWIntfRes.DLLEXPORT_CHANGESMARTCARDADMINPIN),
                                                  CommonReturnCode.ErrorMappingAPI);
                    }

                    // Any non-Success result is thrown, logged and returned unchanged.
                    commonReturnCode = (CommonReturnCode)_ChangeSmartCardAdminPinDelegate(readerName,
                                                                                          currentPin,
                                                                                          newPin,
                                                                                          logFilePath);
                    if (commonReturnCode != CommonReturnCode.Success)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.DLLMETHODFAILED, SCardMWIntfRes.DLLEXPORT_CHANGESMARTCARDADMINPIN),
                                                   commonReturnCode);
                    }
                }
                catch (Exception ex)
                {
                    String logError = String.Empty;

                    if (ex.GetType() == typeof(CommonException))
                    {
                        commonReturnCode = (ex as CommonException).returnCode;

                        logError = "Common Exception occurred - " + ex.Message;
                    }
                    else
                    {
                        if (commonReturnCode == CommonReturnCode.Success)
                        {
                            commonReturnCode = CommonReturnCode.UnHandledException;
                        }

                        logError = "Exception occurred - " + ex.Message + ".";
                    }

                    LogManager.GetCurrentClassLogger()?.Error(logError);
                }

            }

            return commonReturnCode;
        }

        /// <summary>
        /// Calls the unblock export with adminPin and unblockPin after checking that both are
        /// non-blank. No output is returned and no buffer is released.
        /// </summary>
        protected override CommonReturnCode onCPPUnblockSmartCardPin(String readerName,
                                                                     String adminPin,
                                                                     String unblockPin,
                                                                     String logFilePath)
        {
            CommonReturnCode commonReturnCode = CommonReturnCode.Success;
            lock (_guard)
            {
                try
                {
                    if (String.IsNullOrWhiteSpace(readerName))
                    {
                        throw new CommonException(SCardMWIntfRes.READERNAMEINVALID,
                                                  CommonReturnCode.InvalidArgs);
                    }

                    if (String.IsNullOrWhiteSpace(adminPin))
                    {
                        throw new CommonException(SCardMWIntfRes.ADMINPININVALID,
                                                  CommonReturnCode.InvalidArgs);
                    }

                    if (String.IsNullOrWhiteSpace(unblockPin))
                    {
                        throw new CommonException(SCardMWIntfRes.UNBLOCKPININVALID,
                                                  CommonReturnCode.InvalidArgs);
                    }

                    if ((_hModule == IntPtr.Zero) || (_libraryLoaded != true))
                    {
                        throw new CommonException(SCardMWIntfRes.CMSDLLNOTINITIALIZED,
                                                    CommonReturnCode.LibNotInitialized);
                    }

                    if (_UnblockSmartCardPinDelegate == null)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.DELEGATETOCPPFUNCINVALID, SCardMWIntfRes.DLLEXPORT_UNBLOCKSMARTCARDPIN),
                                                  CommonReturnCode.ErrorMappingAPI);
                    }

                    // The export result is cast straight to CommonReturnCode.
                    commonReturnCode = (CommonReturnCode)_UnblockSmartCardPinDelegate(readerName,
                                                                                      adminPin,
                                                                                      unblockPin,
                                                                                      logFilePath);

                    if (commonReturnCode != CommonReturnCode.Success)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.DLLMETHODFAILED, SCardMWIntfRes.DLLEXPORT_UNBLOCKSMARTCARDPIN),
                                                   commonReturnCode);
                    }
                }
                catch (Exception ex)
                {
                    String logError = String.Empty;

                    if (ex.GetType() == typeof(CommonException))
                    {
                        commonReturnCode = (ex as CommonException).returnCode;

                        logError = "Common Exception occurred - " + ex.Message;
                    }
                    else
                    {
                        if (commonReturnCode == CommonReturnCode.Success)
                        {
                            commonReturnCode = CommonReturnCode.UnHandledException;
                        }

                        logError = "Exception occurred - " + ex.Message + ".";
                    }
                    LogManager.GetCurrentClassLogger()?.Error(logError);
                }
            }

            return commonReturnCode;
        }

        /// <summary>
        /// Reads the card's key container records and returns them together with the export's int
        /// result. A zero or positive result from the export is passed back as it is; any failure
        /// is reported as the negative of a CommonReturnCode.
        /// </summary>
        protected override int onCPPCheckSmartCardContentValidity(String readerName,
                                                                  out List<HSKEYCONTINFO> keyContInfoList,
                                                                  String logFilePath)
        {
            // Signed result: the export's own value on success, otherwise minus a CommonReturnCode
            // value.
            int returnCode = 0;
            CommonReturnCode commonReturnCode = CommonReturnCode.Success;

            IntPtr keyContInfoListPtr = IntPtr.Zero;
            uint keyContInfoListLen = 0;

            keyContInfoList = null;
            lock (_guard)
            {
                try
                {
                    if (String.IsNullOrWhiteSpace(readerName))
                    {
                        throw new CommonException(SCardMWIntfRes.READERNAMEINVALID,
                                                  CommonReturnCode.InvalidArgs);
                    }

                    if ((_hModule == IntPtr.Zero) || (_libraryLoaded != true))
                    {
                        throw new CommonException(SCardMWIntfRes.CMSDLLNOTINITIALIZED,
                                                    CommonReturnCode.LibNotInitialized);
                    }

                    if (_CheckSmartCardContentValidityDelegate == null)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.DELEGATETOCPPFUNCINVALID, SCardMWIntfRes.DLLEXPORT_CHECKSMARTCARDCONTENTVALIDITY),
                                                    CommonReturnCode.ErrorMappingAPI);
                    }

                    // No release delegate is checked before the call. The finally block releases
                    // the array only if that delegate is bound.
                    returnCode = _CheckSmartCardContentValidityDelegate(readerName,
                                                                        out keyContInfoListPtr,
                                                                        out keyContInfoListLen,
                                                                        logFilePath);
                    // A negative export result is made positive to form the CommonReturnCode and
                    // is negated again in the catch block. Example: an export result of -7 is
                    // thrown as code 7 and returned as -7.
                    if (returnCode < 0)
                    {
                        throw new CommonException(String.Format(SCardMWIntfRes.DLLMETHODFAILED, SCardMWIntfRes.DLLEXPORT_CHECKSMARTCARDCONTENTVALIDITY),
                                                   (CommonReturnCode)Math.Abs(returnCode));
                    }

                    // Conversion runs for every non-negative result, using the reported count cast
                    // to int. A conversion failure is thrown with the helper's code.
                    commonReturnCode = IntPtrOfCPtrPtrToHSKEYCONTINFOArray(keyContInfoListPtr, (int)keyContInfoListLen, out keyContInfoList);
                    if (commonReturnCode != CommonReturnCode.Success)
                    {
                        throw new CommonException(SCardMWIntfRes.INTPTRCPPARRAYTOHSKEYCONTINFOCONVERTFAIL,
                                                  commonReturnCode);
                    }
                }
                catch (Exception ex)
                {
                    String logError = String.Empty;
                    //discard any output received from unmanaged code.
                    if (keyContInfoList != null)
                    {
                        // Records already converted are dropped, so the caller gets null rather
                        // than a partial list.
                        keyContInfoList.Clear();
                    }

                    keyContInfoList = null;

                    if (ex.GetType() == typeof(CommonException))
                    {
                        // CommonException codes are negated so that failures stay negative.
                        // Example: a blank reader name comes back as the negative of InvalidArgs.
                        returnCode = -(int)(ex as CommonException).returnCode;

                        logError = "Common Exception occurred - " + ex.Message;
                    }
                    else
                    {
                        // A general exception replaces the result only while it is still 0. Any
                        // other value already held is returned as it is.
                        if (returnCode == 0)
                        {
                            returnCode = -(int)CommonReturnCode.UnHandledException;
                        }

                        logError = "Exception occurred - " + ex.Message + ".";
                    }

                    LogManager.GetCurrentClassLogger()?.Error(logError);
                }
                finally
                {
                    // The record array goes back through its own release export, separate from the
                    // string and pointer-array exports.
                    if ((_FreeHSKEYCONTINFOArrayDelegate != null) && (keyContInfoListPtr != IntPtr.Zero))
                    {//free all unmanaged heap that we used
                        _FreeHSKEYCONTINFOArrayDelegate(ref keyContInfoListPtr);
                    }
                }
            }
            return returnCode;
        }


        /// <summary>
        /// Walks a native array of MarshalHSKEYCONTINFO records laid out back to back, copies each
        /// one into an HSKEYCONTINFO with a managed container name, and builds the list. It frees
        /// nothing; the caller releases the native array.
        /// </summary>
        static protected CommonReturnCode IntPtrOfCPtrPtrToHSKEYCONTINFOArray(IntPtr keyContInfoListPtr,
                                                                              int ptrArraySize,
                                                                              out List<HSKEYCONTINFO> outKeyContInfos)
        {
            CommonReturnCode commonReturnCode = CommonReturnCode.Success;
            IntPtr incrPtr = IntPtr.Zero;
            bool allDone = false;
            // Index of the record being read. The loop stops when it equals ptrArraySize.
            uint loopIndex = 0;
            outKeyContInfos = null;
            try
            {
                // A zero array pointer is refused before any record is read.
                if (keyContInfoListPtr == IntPtr.Zero)
                {
                    throw new CommonException(SCardMWIntfRes.INTPTRINVALID,
                                              commonReturnCode);
                }
                else if (ptrArraySize <= 0)
                {
                    // A size of zero or less is rejected with InvalidSize. The do-while below
                    // reads before it tests, so this ensures there is at least one record.
                    throw new CommonException(SCardMWIntfRes.SIZEISLESSTHANEQUALTOZERO,
                                              CommonReturnCode.InvalidSize);

                }
                do
                {
                    // Each record address is the base plus the index times the marshalled record
                    // size, computed in 64 or 32 bits to match the pointer width. Example: with a
                    // record size of S bytes, loopIndex 2 reads from base + 2·S.
                    if (Environment.Is64BitProcess)
                    {
                        incrPtr = new IntPtr(keyContInfoListPtr.ToInt64() + (loopIndex) * (Marshal.SizeOf(typeof(MarshalHSKEYCONTINFO))));
                    }
                    else
                    {
                        incrPtr = new IntPtr(keyContInfoListPtr.ToInt32() + (loopIndex) * (Marshal.SizeOf(typeof(MarshalHSKEYCONTINFO))));
                    }

                    try
                    {
                        // PtrToStructure copies one record. Its container name is still a native
                        // pointer, so it is copied into a managed string, which becomes null if
                        // that pointer is zero. Flags and applet ID are copied as values.
                        MarshalHSKEYCONTINFO marshalKeyContInfo = (MarshalHSKEYCONTINFO)Marshal.PtrToStructure(incrPtr, typeof(MarshalHSKEYCONTINFO));
                        HSKEYCONTINFO keyContInfo = default(HSKEYCONTINFO);
                        keyContInfo.containerName = Marshal.PtrToStringAnsi(marshalKeyContInfo.containerName);
                        keyContInfo.containerFlags = marshalKeyContInfo.containerFlags;
                        keyContInfo.appletID = marshalKeyContInfo.appletID;
                        // The list is created when the first record is read.
                        if (outKeyContInfos == null)
                        {
                            outKeyContInfos = new List<HSKEYCONTINFO>();
                        }
                        outKeyContInfos.Add(keyContInfo);
                    }
                    catch (Exception ex)
                    {
                        // A failure reading one record is logged here and rethrown to the outer
                        // catch, which discards every record gathered so far.
                        string logError = "Exception occurred: " + ex.Message + ".";
                        LogManager.GetCurrentClassLogger()?.Error(logError);
                        throw;
                    }


                    loopIndex += 1;

                    // ptrArraySize is already known to be positive, so the loop ends once
                    // loopIndex reaches the size. Example: ptrArraySize 3 reads indices 0, 1 and
                    // 2, then stops.
                    if ((ptrArraySize > -1) && (loopIndex == ptrArraySize))
                    {
                        allDone = true;
                    }
                }
                while (allDone == false);
            }
            catch (Exception ex)
            {
                String logError = String.Empty;

                // The partial list is emptied and dropped, so a failure returns null rather than
                // some of the records.
                if (outKeyContInfos != null)
                {
                    outKeyContInfos.Clear();
                }
                outKeyContInfos = null;

                if (ex.GetType() == typeof(CommonException))
                {
                    commonReturnCode = (ex as CommonException).returnCode;

                    logError = "Common Exception occurred - " + ex.Message;
                }
                else
                {
                    if (commonReturnCode == CommonReturnCode.Success)
                    {
                        commonReturnCode = CommonReturnCode.UnHandledException;
                    }

                    logError = "Exception occurred - " + ex.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(logError);
            }

            // Returns Success with the filled list, or a failure code with outKeyContInfos null.
            return commonReturnCode;
        }
    }
}
