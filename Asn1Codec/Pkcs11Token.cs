/*
 * Drives a PKCS#11 module that is loaded at run time from a file path. It binds the module's C_
 * exports to delegates, lists the slots, logs in to one slot and reports secret-key and public-key
 * objects to an optional IFolderEvents listener. The expected order is SetDllPath (which loads and
 * initializes the module), IsBlocking to list slots, SetSlot, Login, WaitShort to collect objects,
 * and finally Logout; OpenToken runs that sequence over every listed slot. Every operation reads
 * and writes the same session handle, slot id and object list fields, so each call depends on the
 * state the previous ones left. An optional background thread polls for slot events, and Reset
 * stops it before the module is finalized and unloaded.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;

namespace Asn1Codec
{
    /// <summary>
    /// Holds at most one loaded module, one open session and one chosen slot at a time. Changing
    /// the module goes through Reset, and changing the slot goes through ResetSession, so both
    /// switches also drop the previous login and the collected objects.
    /// </summary>
    internal sealed class Pkcs11Token : ClientBase
    {
        /// <summary>
        /// Return codes that get special handling. Every other non-zero code either reaches
        /// CheckResult, which turns it into an exception, or ends a loop.
        /// </summary>
        private const int CKR_OK = 0x00000000;
        private const int CKR_NO_EVENT = 0x00000008;
        private const int CKR_USER_ALREADY_LOGGED_IN = 0x00000100;
        /// <summary>
        /// Login treats this code as success, and LoadLibraryFunctions accepts
        /// CKR_CRYPTOKI_ALREADY_INITIALIZED from C_Initialize. A module that is already initialized
        /// in this process is therefore reused rather than rejected.
        /// </summary>
        private const int CKR_CRYPTOKI_ALREADY_INITIALIZED = 0x00000191;

        /// <summary>
        /// Attribute type codes. They are used as the type of each CK_ATTRIBUTE in search templates
        /// and in the lists passed to GetAttributes.
        /// </summary>
        private const int CKA_CLASS = 0x00000000;
        private const int CKA_TOKEN = 0x00000001;
        private const int CKA_LABEL = 0x00000003;
        private const int CKA_VALUE = 0x00000011;
        private const int CKA_KEY_TYPE = 0x00000100;
        private const int CKA_ID = 0x00000102;
        private const int CKA_MODULUS = 0x00000120;
        private const int CKA_PUBLIC_EXPONENT = 0x00000122;
        private const int CKA_EC_PARAMS = 0x00000180;
        private const int CKA_EC_POINT = 0x00000181;

        /// <summary>
        /// Object class values. BitConverter.GetBytes writes each one into a CKA_CLASS template as
        /// a 4-byte int in the machine's byte order.
        /// </summary>
        private const int CKO_CERTIFICATE = 1;
        private const int CKO_PUBLIC_KEY = 2;
        private const int CKO_PRIVATE_KEY = 3;
        private const int CKO_SECRET_KEY = 4;

        /// <summary>
        /// Key type values, compared against the int that ExportPublicKey reads from CKA_KEY_TYPE.
        /// </summary>
        private const int CKK_RSA = 0;
        private const int CKK_ECDSA = 3;

        /// <summary>
        /// Marks that no slot is chosen. Login refuses to run while slotId holds this value,
        /// SetSlot maps any negative number to it, and Reset and ResetSession restore it.
        /// </summary>
        private static readonly IntPtr InvalidSlotId = new IntPtr(-1);

        /// <summary>
        /// Imported under the name SetStateMessage and bound to the Windows loader. It returns a
        /// module handle, or zero on failure, which LoadLibraryFunctions turns into an exception.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "LoadLibrary", SetLastError = true)]
        internal static extern IntPtr SetStateMessage(string fileName);

        /// <summary>
        /// Unloads the module handle. Used by Reset and by the failure path of
        /// LoadLibraryFunctions.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "FreeLibrary", SetLastError = true)]
        internal static extern bool FreeLibrary(IntPtr module);

        /// <summary>
        /// Resolves an exported function by name. A zero result means the module does not export
        /// it, and LoadLibraryFunctions then abandons the load.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", SetLastError = true)]
        internal static extern IntPtr GetProcAddress(IntPtr module, string procName);

        /// <summary>
        /// Delegates bound to the module's exports. Each one stays null until LoadLibraryFunctions
        /// resolves it, and a failed load also clears dllPath, so the EnsureDllPath check in the
        /// public operations stops them from reaching unbound delegates in that case.
        /// </summary>
        private InitializeDelegate cInitialize = null;
        private FinalizeDelegate cFinalize = null;
        private GetSlotListDelegate cGetSlotList = null;
        private GetSlotInfoDelegate cGetSlotInfo = null;
        private OpenSessionDelegate cOpenSession = null;
        private CloseSessionDelegate cCloseSession = null;
        private LoginDelegate cLogin = null;
        private LogoutDelegate cLogout = null;
        private FindObjectsInitDelegate cFindObjectsInit = null;
        private FindObjectsDelegate cFindObjects = null;
        private FindObjectsFinalDelegate cFindObjectsFinal = null;
        private GetAttributeValueDelegate cGetAttributeValue = null;
        private GetTokenInfoDelegate cGetTokenInfo = null;
        private SignInitDelegate cSignInit = null;
        private SignDelegate cSign = null;
        private VerifyInitDelegate cVerifyInit = null;
        private VerifyDelegate cVerify = null;
        private EncryptInitDelegate cEncryptInit = null;
        private EncryptDelegate cEncrypt = null;
        private DecryptInitDelegate cDecryptInit = null;
        private DecryptDelegate cDecrypt = null;
        private SignEncryptUpdateDelegate cSignEncryptUpdate = null;
        private DecryptVerifyUpdateDelegate cDecryptVerifyUpdate = null;
        private GenerateKeyDelegate cGenerateKey = null;
        private GenerateKeyPairDelegate cGenerateKeyPair = null;
        private WrapKeyDelegate cWrapKey = null;
        private UnwrapKeyDelegate cUnwrapKey = null;
        private DestroyObjectDelegate cDestroyObject = null;
        private WaitForSlotEventDelegate cWaitForSlotEvent = null;

        /// <summary>
        /// Path of the module. It is non-empty only after SetDllPath, and LoadLibraryFunctions
        /// empties it again when loading fails.
        /// </summary>
        private string dllPath = "";
        /// <summary>
        /// PIN from the last Login. WaitShort uses it, through BuildTokenDetails, to export each
        /// record's details and to build each CertificateRecord; ResetSession clears it.
        /// </summary>
        private string pin = "";
        /// <summary>
        /// Handle returned by the loader. Zero means no module is loaded, and Reset frees the
        /// handle only when it is non-zero.
        /// </summary>
        private IntPtr libraryHandle = IntPtr.Zero;
        /// <summary>
        /// Set only after C_Login succeeds, or reports the user as already logged in. Login,
        /// Logout, WaitShort and OpenToken all gate on it.
        /// </summary>
        private bool loggedIn = false;
        /// <summary>
        /// Session handle written by C_OpenSession through a ref argument. Every attribute read and
        /// every object search runs on this session.
        /// </summary>
        private IntPtr session = IntPtr.Zero;
        private IntPtr slotId = InvalidSlotId;
        /// <summary>
        /// User type passed to C_Login. The value 1 is CKU_USER in the PKCS#11 standard.
        /// </summary>
        private IntPtr userType = new IntPtr(1);
        private int mode = 1;
        /// <summary>
        /// Byte value set or queried through the "KeyId" key of ApplyConfig. Reset and ResetSession
        /// restore the shared empty array.
        /// </summary>
        private byte[] keyId = SecurityProviderBase.EmptyBytes;
        /// <summary>
        /// Minus one means unset. It is set and queried through the "KeyLength" key of ApplyConfig
        /// and restored by ResetSession.
        /// </summary>
        private int keyLength = -1;
        private byte[] algorithmParameter = SecurityProviderBase.EmptyBytes;
        private byte[] dataBuffer = SecurityProviderBase.EmptyBytes;
        private byte[] resultBuffer = SecurityProviderBase.EmptyBytes;
        private int selectedIndex = -1;
        /// <summary>
        /// Offset added to the indexes WaitShort reports, so that OpenToken can number the records
        /// of several slots as one sequence. It is zero outside OpenToken.
        /// </summary>
        private int indexBase = 0;
        /// <summary>
        /// Thread running MonitorSlots. It is non-null exactly while polling is on, and IsPolling
        /// reports that.
        /// </summary>
        private Thread monitorThread = null;
        /// <summary>
        /// Stop request read by the monitor loop. It is true only while SetFlagBit waits for the
        /// thread to finish.
        /// </summary>
        private bool stopMonitor = false;
        /// <summary>
        /// CertificateRecord items built by WaitShort. After OpenToken it holds the combined
        /// records of all slots instead.
        /// </summary>
        private ObjectList objects = new ObjectList();
        /// <summary>
        /// Slot ids from the last IsBlocking call, in the order the module listed them. OpenToken
        /// iterates over this list.
        /// </summary>
        private ObjectList slotIds = new ObjectList();
        /// <summary>
        /// Listener for slot, key and error events. It stays null when the constructor receives an
        /// object of another type, and then every Notify method does nothing.
        /// </summary>
        private IFolderEvents events = null;

        /// <summary>
        /// Accepts any object for events and keeps it only if it implements IFolderEvents. The
        /// owner is passed on to the base class.
        /// </summary>
        public Pkcs11Token(object events, object owner) : base(owner)
        {
            if (events is IFolderEvents)
            {
                this.events = (IFolderEvents)events;
            }
        }

        /// <summary>
        /// Stores the path and then loads the module at once. LoadLibraryFunctions first resets all
        /// prior state; an empty path leaves nothing loaded, and a load failure clears the path
        /// again and rethrows.
        /// </summary>
        public void SetDllPath(string path)
        {
            this.dllPath = path;
            this.LoadLibraryFunctions();
        }

        /// <summary>
        /// ResetSession must run first, because it sets slotId back to the sentinel; assigning
        /// afterwards keeps the new value. For example, SetSlot(2) selects slot 2 and SetSlot(-3)
        /// selects no slot. No C_Logout or C_CloseSession call is made here.
        /// </summary>
        public void SetSlot(int slot)
        {
            this.ResetSession();
            this.slotId = slot < 0 ? InvalidSlotId : new IntPtr(slot);
        }

        public bool IsLoggedIn()
        {
            return this.loggedIn;
        }

        /// <summary>
        /// Starts or stops slot polling. Passing the current state does nothing, so repeated calls
        /// are harmless.
        /// </summary>
        public void SetFlagBit(bool enable)
        {
            if (enable == this.IsPolling()) return;
            if (enable)
            {
                this.monitorThread = new Thread(new ThreadStart(this.MonitorSlots));
                // A background thread, so an active poll does not keep the process alive.
                this.monitorThread.IsBackground = true;
                this.monitorThread.Start();
            }
            else
            {
                // Stopping sets the flag, waits for the loop to end its current pass, then clears
                // the flag so that a later start begins with a running loop.
                this.stopMonitor = true;
                this.monitorThread.Join();
                this.stopMonitor = false;
                this.monitorThread = null;
            }
        }

        public bool IsPolling()
        {
            return this.monitorThread != null;
        }

        /// <summary>
        /// Returns the field's list itself, not a copy. Later calls that clear this.objects, such
        /// as WaitShort, ResetSession or Reset, therefore also empty what the caller holds, unless
        /// OpenToken has replaced the field in between.
        /// </summary>
        public ObjectList GetSynchronizeEvents()
        {
            return this.objects;
        }

        /// <summary>
        /// Returns the instance to its unloaded state: it drops the bound functions, the login, the
        /// slot, the buffers and the collected objects, stops polling, then finalizes and unloads
        /// the module. It does not touch dllPath, so SetDllPath keeps the path it assigned before
        /// calling this through LoadLibraryFunctions.
        /// </summary>
        public void Reset()
        {
            this.cInitialize = null;
            this.cGetSlotList = null;
            this.cGetSlotInfo = null;
            this.cOpenSession = null;
            this.cCloseSession = null;
            this.cLogin = null;
            this.cLogout = null;
            this.cFindObjectsInit = null;
            this.cFindObjects = null;
            this.cFindObjectsFinal = null;
            this.cGetAttributeValue = null;
            this.cGetTokenInfo = null;
            this.cSignInit = null;
            this.cSign = null;
            this.cVerifyInit = null;
            this.cVerify = null;
            this.cEncryptInit = null;
            this.cEncrypt = null;
            this.cDecryptInit = null;
            this.cDecrypt = null;
            this.cSignEncryptUpdate = null;
            this.cDecryptVerifyUpdate = null;
            this.cGenerateKeyPair = null;
            this.cWrapKey = null;
            this.cUnwrapKey = null;
            this.cDestroyObject = null;
            this.loggedIn = false;
            this.slotId = InvalidSlotId;
            this.userType = new IntPtr(1);
            this.objects.Clear();
            this.dataBuffer = SecurityProviderBase.EmptyBytes;
            this.resultBuffer = SecurityProviderBase.EmptyBytes;
            this.keyId = SecurityProviderBase.EmptyBytes;
            this.selectedIndex = -1;
            // Polling stops before C_Finalize and FreeLibrary, so the monitor thread is not still
            // calling into a module that is being finalized or unloaded.
            this.SetFlagBit(false);
            if (this.session != IntPtr.Zero && this.cCloseSession != null)
            {
                this.cCloseSession(this.session);
            }
            this.session = IntPtr.Zero;
            // C_Finalize takes a null reserved argument. Clearing the delegate afterwards means a
            // second Reset does not finalize again.
            if (this.cFinalize != null) this.cFinalize(IntPtr.Zero);
            this.cFinalize = null;
            if (this.libraryHandle != IntPtr.Zero)
            {
                // Any exception from unloading is swallowed, so Reset always reaches the end and
                // clears the handle.
                try
                {
                    FreeLibrary(this.libraryHandle);
                }
                catch (Exception)
                {
                }
            }
            this.libraryHandle = IntPtr.Zero;
        }

        /// <summary>
        /// Handles three keys. A query returns the current value as text (byte arrays go through
        /// TextUtil.FormatBytes); otherwise the value is parsed, stored, and "" is returned. For
        /// example, querying "KeyLength" before any set returns "-1". Any other key is handed to
        /// the base class.
        /// </summary>
        protected internal override string ApplyConfig(ConfigReader config)
        {
            if (config.IsKey("AlgorithmParameter"))
            {
                if (config.IsQuery()) return TextUtil.FormatBytes(this.algorithmParameter);
                this.algorithmParameter = TextUtil.ParseBytes(config.GetValue());
            }
            else if (config.IsKey("KeyId"))
            {
                if (config.IsQuery()) return TextUtil.FormatBytes(this.keyId);
                this.keyId = TextUtil.ParseBytes(config.GetValue());
            }
            else if (config.IsKey("KeyLength"))
            {
                if (config.IsQuery()) return "" + this.keyLength;
                this.keyLength = config.GetIntValue();
            }
            else
            {
                return base.ApplyConfig(config);
            }
            return "";
        }

        /// <summary>
        /// Opens a read-write serial session on the chosen slot and logs in with userType. If
        /// already logged in it returns at once, without opening anything or checking the new PIN.
        /// </summary>
        public void Login(string pin)
        {
            this.EnsureDllPath();
            if (this.loggedIn) return;
            // Requires SetSlot first, because ResetSession, Logout and Reset all leave slotId at
            // the sentinel.
            if (this.slotId == InvalidSlotId) throw new ErrorCodeException(202, "Please set the slot id first");
            // Flags 6 are CKF_RW_SESSION (2) plus CKF_SERIAL_SESSION (4). No application pointer
            // or notify callback is passed, and the new handle lands directly in this.session.
            int ret = this.cOpenSession(this.slotId, new IntPtr(6), IntPtr.Zero, null, ref this.session);
            CheckResult(ret, "C_OpenSession");
            // The PIN length is the .NET string length in chars; for an ASCII PIN such as "1234"
            // it is 4.
            ret = this.cLogin(this.session, this.userType, pin, new IntPtr(pin.Length));
            // Under PKCS#11, login state belongs to the token for the whole application, so an
            // earlier login through another session shows up as CKR_USER_ALREADY_LOGGED_IN and is
            // accepted here.
            if (ret != CKR_OK && ret != CKR_USER_ALREADY_LOGGED_IN) CheckResult(ret, "C_Login");
            this.loggedIn = true;
            // Kept for BuildTokenDetails and for the CertificateRecord each public key produces in
            // WaitShort.
            this.pin = pin;
        }

        /// <summary>
        /// Logs out, closes the session, then clears session state through ResetSession. That also
        /// clears slotId, so the next Login needs SetSlot again. If C_Logout fails, CheckResult
        /// throws before the close and loggedIn stays true.
        /// </summary>
        public void Logout()
        {
            this.EnsureDllPath();
            if (!this.loggedIn) throw new ErrorCodeException(202, "Please login first");
            int ret = this.cLogout(this.session);
            CheckResult(ret, "C_Logout");
            ret = this.cCloseSession(this.session);
            CheckResult(ret, "C_CloseSession");
            this.session = IntPtr.Zero;
            this.ResetSession();
        }

        /// <summary>
        /// Lists the slots that hold a token, reports each through NotifyObjectFound and records
        /// its id in slotIds. It uses the usual PKCS#11 two-call pattern: ask for the count first,
        /// then fill an array of that size.
        /// </summary>
        public void IsBlocking()
        {
            this.EnsureDllPath();
            this.slotIds.Clear();
            IntPtr pSlotCount = IntPtr.Zero;
            uint[] slots = null;
            // The first call passes no buffer and only asks for the count. With tokenPresent
            // false, that count covers all slots.
            int ret = this.cGetSlotList(false, null, ref pSlotCount);
            CheckResult(ret, "C_GetSlotList");
            int slotCount = (int)pSlotCount;
            slots = new uint[slotCount];
            // The second call fills the array with only the slots that hold a token and writes the
            // real number back. For example, with 3 slots and 1 token, the array has 3 elements
            // and the count becomes 1.
            ret = this.cGetSlotList(true, slots, ref pSlotCount);
            CheckResult(ret, "C_GetSlotList");
            slotCount = (int)pSlotCount;
            // When no slot holds a token, the method throws error 900 without reporting anything.
            if (slotCount <= 0) throw new ErrorCodeException(900, "Cannot connect to token, verify a token is present.");
            for (int i = 0; i < slotCount; i++)
            {
                IntPtr pInfo = IntPtr.Zero;
                try
                {
                    // The buffer is sized to SlotInfo and freed in the finally block for each
                    // slot, even when a call throws.
                    pInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SlotInfo)));
                    ret = this.cGetSlotInfo(new IntPtr((long)slots[i]), pInfo);
                    CheckResult(ret, "C_GetSlotInfo");
                    TokenInfo token = default(TokenInfo);
                    // Failures reading token info are swallowed, so a slot whose token cannot be
                    // read is still reported. Its label, model and serial then come out as "",
                    // because the default TokenInfo has null arrays.
                    try
                    {
                        token = this.GetTokenInfo((int)slots[i]);
                    }
                    catch (Exception)
                    {
                    }
                    SlotInfo slot = (SlotInfo)Marshal.PtrToStructure(pInfo, typeof(SlotInfo));
                    // PKCS#11 pads these fixed-size text fields with spaces, so trailing blanks
                    // are trimmed before reporting.
                    string description = TextUtil.TrimEnd(TextUtil.GetString(slot.slotDescription), new char[] { ' ' });
                    string manufacturer = TextUtil.TrimEnd(TextUtil.GetString(slot.manufacturerId), new char[] { ' ' });
                    long flags = slot.flags;
                    string label = token.label != null ? TextUtil.TrimEnd(TextUtil.GetString(token.label), new char[] { ' ' }) : "";
                    string model = token.model != null ? TextUtil.TrimEnd(TextUtil.GetString(token.model), new char[] { ' ' }) : "";
                    string serial = token.serialNumber != null ? TextUtil.TrimEnd(TextUtil.GetString(token.serialNumber), new char[] { ' ' }) : "";
                    // Bit 0x2 of the slot flags is CKF_REMOVABLE_DEVICE.
                    bool removable = (flags & 2L) != 0L;
                    this.NotifyObjectFound((int)slots[i], description, manufacturer, removable, label, model, serial);
                    // The id is added only after the notification. A CheckResult throw on
                    // C_GetSlotInfo ends the whole enumeration and leaves slotIds holding the
                    // earlier slots only.
                    this.slotIds.Add((int)slots[i]);
                }
                finally
                {
                    if (pInfo != IntPtr.Zero) Marshal.FreeHGlobal(pInfo);
                }
            }
        }

        /// <summary>
        /// Requires a login. It clears objects, then makes two passes over token objects: first
        /// secret keys, then public keys.
        /// </summary>
        public void WaitShort()
        {
            this.EnsureDllPath();
            if (!this.loggedIn) throw new ErrorCodeException(202, "Please login first.");
            this.objects.Clear();
            Attribute[] secretTemplate = null;
            try
            {
                // The template matches CKA_CLASS equal to secret key and CKA_TOKEN true, so
                // session-only objects are excluded.
                Attribute attr1 = this.CreateAttribute(CKA_CLASS, BitConverter.GetBytes(CKO_SECRET_KEY));
                Attribute attr2 = this.CreateAttribute(CKA_TOKEN, new byte[] { 1 });
                secretTemplate = new Attribute[2];
                secretTemplate[0] = attr1;
                secretTemplate[1] = attr2;
                ulong[] objIds = this.FindObjects(secretTemplate);
                // The code below reads elements 1 to 3 of the result: key type, ID and label.
                int[] attrTypes = new int[] { CKA_CLASS, CKA_KEY_TYPE, CKA_ID, CKA_LABEL };
                for (int i = 0; i < objIds.Length; i++)
                {
                    Attribute[] rsArray = null;
                    try
                    {
                        rsArray = this.GetAttributes(objIds[i], attrTypes);
                        // The key type is read as a 32-bit int from the start of the returned
                        // value buffer.
                        int keyType = Marshal.ReadInt32(rsArray[1].valuePointer);
                        byte[] id = new byte[rsArray[2].valueLength];
                        Marshal.Copy(rsArray[2].valuePointer, id, 0, rsArray[2].valueLength);
                        byte[] label = new byte[rsArray[3].valueLength];
                        Marshal.Copy(rsArray[3].valuePointer, label, 0, rsArray[3].valueLength);
                        // Returns an empty array when the module refuses the value, so the key is
                        // still reported, without its value.
                        byte[] value = this.ReadSecretValue(objIds[i]);
                        // Secret keys are only reported, with index -1; they are not added to
                        // objects.
                        this.NotifyKeyObject(id, TextUtil.GetString(label), value, "SecretKey", keyType, -1);
                    }
                    finally
                    {
                        // Frees the value buffers GetAttributes allocated for this object, even
                        // when a read throws.
                        if (rsArray != null) this.FreeAttributes(rsArray);
                    }
                }
            }
            finally
            {
                // Frees the template's value buffers after the search. The template block itself
                // was already freed inside FindObjects.
                if (secretTemplate != null) this.FreeAttributes(secretTemplate);
            }

            Attribute[] publicTemplate = null;
            try
            {
                Attribute attr1 = this.CreateAttribute(CKA_CLASS, BitConverter.GetBytes(CKO_PUBLIC_KEY));
                Attribute attr2 = this.CreateAttribute(CKA_TOKEN, new byte[] { 1 });
                publicTemplate = new Attribute[2];
                publicTemplate[0] = attr1;
                publicTemplate[1] = attr2;
                ulong[] objIds = this.FindObjects(publicTemplate);
                int[] attrTypes = new int[] { CKA_CLASS, CKA_KEY_TYPE, CKA_ID, CKA_LABEL };
                for (int i = 0; i < objIds.Length; i++)
                {
                    Attribute[] rsArray = null;
                    try
                    {
                        rsArray = this.GetAttributes(objIds[i], attrTypes);
                        // Public keys without an ID are skipped, because the ID is what matches
                        // them to a certificate and to a private key. The continue still runs the
                        // finally block, so the buffers are freed.
                        if (rsArray[2].valueLength <= 0) continue;
                        int keyType = Marshal.ReadInt32(rsArray[1].valuePointer);
                        byte[] id = new byte[rsArray[2].valueLength];
                        Marshal.Copy(rsArray[2].valuePointer, id, 0, rsArray[2].valueLength);
                        byte[] label = new byte[rsArray[3].valueLength];
                        Marshal.Copy(rsArray[3].valuePointer, label, 0, rsArray[3].valueLength);
                        string name = TextUtil.GetString(label);
                        // Yields the certificate PEM when a certificate with the same ID exists,
                        // otherwise the public key PEM, and "" when neither can be built.
                        string pem = this.GetKeyPem(id);
                        Hashtable details = new Hashtable();
                        NetworkHelper.SetDictionaryValue(details, "PKCS11_PUBLIC_KEY_PEM", pem);
                        NetworkHelper.SetDictionaryValue(details, "PKCS11_CERT_NAME", name);
                        NetworkHelper.SetDictionaryValue(details, "PKCS11_KEY_ID", id);
                        // Handle of the private key with the same ID, or 0 if none exists. The
                        // public key handle comes from this search.
                        NetworkHelper.SetDictionaryValue(details, "PKCS11_PRIVATE_KEY_HANDLE", this.FindKeyHandle(id, true));
                        NetworkHelper.SetDictionaryValue(details, "PKCS11_PUBLIC_KEY_HANDLE", objIds[i]);
                        // The details string is what BuildTokenDetails exports for the current
                        // slot with the current PIN.
                        CertificateRecord record = new CertificateRecord(22, this.BuildTokenDetails(details), this.pin, "*");
                        this.objects.Add(record);
                        // The index is the record's position across the whole OpenToken run. For
                        // example, with indexBase 2, the first record added here makes
                        // objects.Count 1 and the index 2 + 1 - 1 = 2.
                        this.NotifyKeyObject(id, name, TextUtil.GetBytes(pem), "PublicKey", keyType, this.indexBase + this.objects.Count - 1);
                    }
                    finally
                    {
                        if (rsArray != null) this.FreeAttributes(rsArray);
                    }
                }
            }
            finally
            {
                if (publicTemplate != null) this.FreeAttributes(publicTemplate);
            }
        }

        /// <summary>
        /// Resets, loads the module, lists the slots, then for each slot logs in with the same PIN,
        /// collects its objects into one combined list and logs out. Any failure for one slot, such
        /// as a wrong PIN, is swallowed and that slot simply adds nothing. Errors from loading or
        /// listing are not caught and reach the caller.
        /// </summary>
        public void OpenToken(string dllPath, string pin)
        {
            this.Reset();
            ObjectList all = new ObjectList();
            this.SetDllPath(dllPath);
            this.IsBlocking();
            for (int i = 0; i < this.slotIds.GetCount(); i++)
            {
                try
                {
                    try
                    {
                        // SetSlot also runs ResetSession, so each slot starts with an empty
                        // objects list and no login.
                        this.SetSlot((int)this.slotIds.GetItem(i));
                        this.Login(pin);
                        // Set before WaitShort so indexes continue after the earlier slots'
                        // records. For example, if slot A produced 2 records, slot B's first
                        // record gets index 2.
                        this.indexBase = all.Count;
                        this.WaitShort();
                        // Appended here, before the finally block runs Logout, whose ResetSession
                        // clears this.objects.
                        all.AddRange(this.objects);
                    }
                    catch (Exception)
                    {
                    }
                }
                finally
                {
                    // Logs out only when logged in, and ignores errors, so a failed logout on one
                    // slot does not stop the loop.
                    if (this.IsLoggedIn())
                    {
                        try
                        {
                            this.Logout();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            this.indexBase = 0;
            // The field now holds the combined list, and indexes reported during the run match
            // positions in it.
            this.objects = all;
        }

        /// <summary>
        /// Adds the module path, slot id, and the slot's and token's identifying fields to details.
        /// It then hands the table to a Pkcs11CertificateStore and returns that store's export
        /// under the current PIN. It needs a valid slotId, because a failed C_GetSlotInfo throws
        /// through CheckResult.
        /// </summary>
        public string BuildTokenDetails(Hashtable details)
        {
            NetworkHelper.SetDictionaryValue(details, "PKCS11_DLL_PATH", this.dllPath);
            NetworkHelper.SetDictionaryValue(details, "PKCS11_SLOT_ID", (int)this.slotId);
            IntPtr pInfo = IntPtr.Zero;
            try
            {
                pInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SlotInfo)));
                CheckResult(this.cGetSlotInfo(this.slotId, pInfo), "C_GetSlotInfo");
                SlotInfo slot = (SlotInfo)Marshal.PtrToStructure(pInfo, typeof(SlotInfo));
                TokenInfo token = default(TokenInfo);
                // Token info is optional here. When reading it fails, the token entries are stored
                // as null arrays.
                try
                {
                    token = this.GetTokenInfo((int)this.slotId);
                }
                catch (Exception)
                {
                }
                // Raw, space-padded byte arrays are stored here, not the trimmed strings
                // IsBlocking reports.
                NetworkHelper.SetDictionaryValue(details, "PKCS11_SLOT_DESC", slot.slotDescription);
                NetworkHelper.SetDictionaryValue(details, "PKCS11_MANUFACTURER_ID", slot.manufacturerId);
                // Each version part is a one-byte array, so version 2.1 is stored as the bytes {2,
                // 1}.
                NetworkHelper.SetDictionaryValue(details, "PKCS11_HARDWARE_VERSION", new byte[] { slot.hardwareVersion.major[0], slot.hardwareVersion.minor[0] });
                NetworkHelper.SetDictionaryValue(details, "PKCS11_FIRMWARE_VERSION", new byte[] { slot.firmwareVersion.major[0], slot.firmwareVersion.minor[0] });
                NetworkHelper.SetDictionaryValue(details, "PKCS11_TOKEN_LABEL", token.label);
                NetworkHelper.SetDictionaryValue(details, "PKCS11_TOKEN_MANUFACTURER_ID", token.manufacturerId);
                NetworkHelper.SetDictionaryValue(details, "PKCS11_TOKEN_MODEL", token.model);
                NetworkHelper.SetDictionaryValue(details, "PKCS11_SERIAL_NUMBER", token.serialNumber);
            }
            finally
            {
                if (pInfo != IntPtr.Zero) Marshal.FreeHGlobal(pInfo);
            }
            Pkcs11CertificateStore store = new Pkcs11CertificateStore();
            store.Attributes = details;
            return store.ExportStore(this.pin);
        }

        /// <summary>
        /// Forwards slot details to the listener. It does nothing when there is no listener, as do
        /// the other Notify methods below.
        /// </summary>
        public void NotifyObjectFound(int slot, string description, string manufacturerId, bool removable, string label, string model, string serialNumber)
        {
            if (this.events != null)
            {
                this.events.Notify(slot, description, manufacturerId, removable, label, model, serialNumber);
            }
        }

        /// <summary>
        /// MonitorSlots passes state 0 when the slot appears in the list of slots holding a token,
        /// and 1 otherwise.
        /// </summary>
        public void NotifySlotState(int slot, int state)
        {
            if (this.events != null)
            {
                this.events.SetLimit(slot, state);
            }
        }

        public override void FireError(int code, string description)
        {
            if (this.events != null)
            {
                this.events.Notify(code, description);
            }
        }

        /// <summary>
        /// Secret keys arrive with index -1; public keys arrive with their position in the record
        /// list.
        /// </summary>
        public void NotifyKeyObject(byte[] id, string label, byte[] value, string objectType, int keyType, int index)
        {
            if (this.events != null)
            {
                this.events.Notify(id, label, value, objectType, keyType, index);
            }
        }

        /// <summary>
        /// Only an explicit dispose triggers Reset, which stops polling and unloads the module.
        /// </summary>
        public override void ReleaseResources(bool disposing)
        {
            if (disposing)
            {
                this.Reset();
            }
        }

#region PRIVATE METHODS

        /// <summary>
        /// Reads CK_TOKEN_INFO into an unmanaged buffer and marshals it into TokenInfo. A failing
        /// call throws through CheckResult, and the buffer is freed either way. IsBlocking and
        /// BuildTokenDetails catch that throw and fall back to a default TokenInfo.
        /// </summary>
        private TokenInfo GetTokenInfo(int slot)
        {
            TokenInfo info = default(TokenInfo);
            IntPtr pInfo = IntPtr.Zero;
            try
            {
                pInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TokenInfo)));
                int ret = this.cGetTokenInfo(new IntPtr(slot), pInfo);
                CheckResult(ret, "C_GetTokenInfo");
                info = (TokenInfo)Marshal.PtrToStructure(pInfo, typeof(TokenInfo));
            }
            finally
            {
                if (pInfo != IntPtr.Zero) Marshal.FreeHGlobal(pInfo);
            }
            return info;
        }

        /// <summary>
        /// Reads CKA_VALUE. Any failure, for example a module that refuses to reveal the value and
        /// so trips CheckResult inside GetAttributes, returns an empty array instead of throwing.
        /// The value is copied out before the finally block frees the buffers.
        /// </summary>
        private byte[] ReadSecretValue(ulong objId)
        {
            Attribute[] rs = null;
            try
            {
                rs = this.GetAttributes(objId, new int[] { CKA_VALUE });
                byte[] value = new byte[rs[0].valueLength];
                Marshal.Copy(rs[0].valuePointer, value, 0, value.Length);
                return value;
            }
            catch (Exception)
            {
                return SecurityProviderBase.EmptyBytes;
            }
            finally
            {
                if (rs != null) this.FreeAttributes(rs);
            }
        }

        /// <summary>
        /// Loop body: a non-blocking wait; when there is no event, sleep 200 ms; when there is an
        /// event, check whether the slot is in the list of slots holding a token and report that;
        /// on any other code, sleep. The results of the list calls are not checked.
        /// </summary>
        private void MonitorSlots()
        {
            uint slot = 0;
            while (!this.stopMonitor)
            {
                // Flag 1 is CKF_DONT_BLOCK, so the call returns at once and the loop keeps seeing
                // stopMonitor. The id of the slot with the event is written into slot.
                int ret = this.cWaitForSlotEvent(new IntPtr(1), ref slot, IntPtr.Zero);
                if (ret == CKR_NO_EVENT)
                {
                    Thread.Sleep(200);
                }
                else if (ret == CKR_OK)
                {
                    IntPtr pSlotCount = IntPtr.Zero;
                    this.cGetSlotList(false, null, ref pSlotCount);
                    // When the module reports no slots, this event is dropped without
                    // notification.
                    if (pSlotCount == IntPtr.Zero) continue;
                    uint[] slots = new uint[(int)pSlotCount];
                    this.cGetSlotList(true, slots, ref pSlotCount);
                    bool found = false;
                    // A linear search. Finding the event slot among the slots that hold a token
                    // gives state 0, otherwise state 1.
                    for (int i = 0; i < (int)pSlotCount; i++)
                    {
                        if (slots[i] == slot)
                        {
                            found = true;
                            break;
                        }
                    }
                    this.NotifySlotState((int)slot, found ? 0 : 1);
                }
                else
                {
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// Resets, then returns early if the path is empty. Otherwise it loads the module and binds
        /// every required export; any missing export aborts the load with error 202. Only after
        /// every binding succeeds is C_Initialize called.
        /// </summary>
        private void LoadLibraryFunctions()
        {
            this.Reset();
            if (TextUtil.IsNullOrEmpty(this.dllPath)) return;
            #region Load DLL/SO
            try
            {
                this.libraryHandle = SetStateMessage(this.dllPath);
                // A module that cannot be loaded gives error code 0, unlike the 202 used for a
                // missing export.
                if (this.libraryHandle == IntPtr.Zero) throw new ErrorCodeException(0, "Failed to load library.");
                IntPtr fptr = GetProcAddress(this.libraryHandle, "C_Initialize");
                if (fptr == IntPtr.Zero) throw new ErrorCodeException(202, "Invalid library: Cannot load C_Initialize function.");
                this.cInitialize = (InitializeDelegate)Marshal.GetDelegateForFunctionPointer(fptr, typeof(InitializeDelegate));
                fptr = GetProcAddress(this.libraryHandle, "C_Finalize");
                if (fptr == IntPtr.Zero) throw new ErrorCodeException(202, "Invalid library: Cannot load C_Finalize function.");
                this.cFinalize = (FinalizeDelegate)Marshal.GetDelegateForFunctionPointer(fptr, typeof(FinalizeDelegate));
                fptr = GetProcAddress(this.libraryHandle, "C_GetSlotList");
                if (fptr == IntPtr.Zero) throw new ErrorCodeException(202, "Invalid library: Cannot load C_GetSlotList function.");
                this.cGetSlotList = (GetSlotListDelegate)Marshal.GetDelegateForFunctionPointer(fptr, typeof(GetSlotListDelegate));
                fptr = GetProcAddress(this.libraryHandle, "C_GetSlotInfo");
                if (fptr == IntPtr.Zero) throw new ErrorCodeException(202, "Invalid library: Cannot load C_GetSlotInfo function.");
                this.cGetSlotInfo = (GetSlotInfoDelegate)Marshal.GetDelegateForFunctionPointer(fptr, typeof(GetSlotInfoDelegate));
                fptr = GetProcAddress(this.libraryHandle, "C_OpenSession");
                if (fptr == IntPtr.Zero) throw new ErrorCodeException(202, "Invalid library: Cannot load C_OpenSession function.");
                this.cOpenSession = (OpenSessionDelegate)Marshal.GetDelegateForFunctionPointer(fptr, typeof(OpenSessionDelegate));
                fptr = GetProcAddress(this.libraryHandle, "C_CloseSession");
                if (fptr == IntPtr.Zero) throw new ErrorCodeException(202, "Invalid library: Cannot load C_CloseSession function.");
                this.cCloseSession = (CloseSessionDelegate)Marshal.GetDelegateForFunctionPointer(fptr, typeof(CloseSessionDelegate));
                fptr = GetProcAddress(this.libraryHandle, "C_Login");
                if (fptr == IntPtr.Zero) throw new ErrorCodeException(202, "Invalid library: Cannot load C_Login function.");
                this.cLogin = (LoginDelegate)Marshal.GetDelegateForFunctionPointer(fptr, typeof(LoginDelegate));
                fptr = GetProcAddress(this.libraryHandle, "C_Logout");
                if (fptr == IntPtr.Zero) throw new ErrorCodeException(202, "Invalid library: Cannot load C_Logout function.");
                this.cLogout = (LogoutDelegate)Marshal.GetDelegateForFunctionPointer(fptr, typeof(LogoutDelegate));
                fptr = GetProcAddress(this.libraryHandle, "C_FindObjectsInit");
                if (fptr == IntPtr.Zero) throw new ErrorCodeException(202, "Invalid library: Cannot load C_FindObjectsInit function.");
                this.cFindObjectsInit = (FindObjectsInitDelegate)Marshal.GetDelegateForFunctionPointer(fptr, typeof(FindObjectsInitDelegate));
                fptr = GetProcAddress(this.libraryHandle, "C_FindObjects");
                if (fptr == IntPtr.Zero) throw new ErrorCodeException(202, "Invalid library: Cannot load C_FindObjects function.");
                this.cFindObjects = (FindObjectsDelegate)Marshal.GetDelegateForFunctionPointer(fptr, typeof(FindObjectsDelegate));
                fptr = GetProcAddress(this.libraryHandle, "C_FindObjectsFinal");
                if (fptr == IntPtr.Zero) throw new ErrorCodeException(202, "Invalid library: Cannot load C_FindObjectsFinal function.");
                this.cFindObjectsFinal = (FindObjectsFinalDelegate)Marshal.GetDelegateForFunctionPointer(fptr, typeof(FindObjectsFinalDelegate));
                fptr = GetProcAddress(this.libraryHandle, "C_GetAttributeValue");
                if (fptr == IntPtr.Zero) throw new ErrorCodeException(202, "Invalid library: Cannot load C_GetAttributeValue function.");
                this.cGetAttributeValue = (GetAttributeValueDelegate)Marshal.GetDelegateForFunctionPointer(fptr, typeof(GetAttributeValueDelegate));
                fptr = GetProcAddress(this.libraryHandle, "C_GetTokenInfo");
                if (fptr == IntPtr.Zero) throw new ErrorCodeException(202, "Invalid library: Cannot load C_GetTokenInfo function.");
                this.cGetTokenInfo = (GetTokenInfoDelegate)Marshal.GetDelegateForFunctionPointer(fptr, typeof(GetTokenInfoDelegate));
                fptr = GetProcAddress(this.libraryHandle, "C_SignInit");
                if (fptr == IntPtr.Zero) throw new ErrorCodeException(202, "Invalid library: Cannot load C_SignInit function.");
                this.cSignInit = (SignInitDelegate)Marshal.GetDelegateForFunctionPointer(fptr, typeof(SignInitDelegate));
                fptr = GetProcAddress(this.libraryHandle, "C_Sign");
                if (fptr == IntPtr.Zero) throw new ErrorCodeException(202, "Invalid library: Cannot load C_Sign function.");
                this.cSign = (SignDelegate)Marshal.GetDelegateForFunctionPointer(fptr, typeof(SignDelegate));
                fptr = GetProcAddress(this.libraryHandle, "C_VerifyInit");
                if (fptr == IntPtr.Zero) throw new ErrorCodeException(202, "Invalid library: Cannot load C_VerifyInit function.");
                this.cVerifyInit = (VerifyInitDelegate)Marshal.GetDelegateForFunctionPointer(fptr, typeof(VerifyInitDelegate));
                fptr = GetProcAddress(this.libraryHandle, "C_Verify");
                if (fptr == IntPtr.Zero) throw new ErrorCodeException(202, "Invalid library: Cannot load C_Verify function.");
                this.cVerify = (VerifyDelegate)Marshal.GetDelegateForFunctionPointer(fptr, typeof(VerifyDelegate));
                fptr = GetProcAddress(this.libraryHandle, "C_EncryptInit");
                if (fptr == IntPtr.Zero) throw new ErrorCodeException(202, "Invalid library: Cannot load C_EncryptInit function.");
                this.cEncryptInit = (EncryptInitDelegate)Marshal.GetDelegateForFunctionPointer(fptr, typeof(EncryptInitDelegate));
                fptr = GetProcAddress(this.libraryHandle, "C_Encrypt");
                if (fptr == IntPtr.Zero) throw new ErrorCodeException(202, "Invalid library: Cannot load C_Encrypt function.");
                this.cEncrypt = (EncryptDelegate)Marshal.GetDelegateForFunctionPointer(fptr, typeof(EncryptDelegate));
                fptr = GetProcAddress(this.libraryHandle, "C_DecryptInit");
                if (fptr == IntPtr.Zero) throw new ErrorCodeException(202, "Invalid library: Cannot load C_DecryptInit function.");
                this.cDecryptInit = (DecryptInitDelegate)Marshal.GetDelegateForFunctionPointer(fptr, typeof(DecryptInitDelegate));
                fptr = GetProcAddress(this.libraryHandle, "C_Decrypt");
                if (fptr == IntPtr.Zero) throw new ErrorCodeException(202, "Invalid library: Cannot load C_Decrypt function.");
                this.cDecrypt = (DecryptDelegate)Marshal.GetDelegateForFunctionPointer(fptr, typeof(DecryptDelegate));
                fptr = GetProcAddress(this.libraryHandle, "C_SignEncryptUpdate");
                if (fptr == IntPtr.Zero) throw new ErrorCodeException(202, "Invalid library: Cannot load C_SignEncryptUpdate function.");
                this.cSignEncryptUpdate = (SignEncryptUpdateDelegate)Marshal.GetDelegateForFunctionPointer(fptr, typeof(SignEncryptUpdateDelegate));
                fptr = GetProcAddress(this.libraryHandle, "C_DecryptVerifyUpdate");
                if (fptr == IntPtr.Zero) throw new ErrorCodeException(202, "Invalid library: Cannot load C_DecryptVerifyUpdate function.");
                this.cDecryptVerifyUpdate = (DecryptVerifyUpdateDelegate)Marshal.GetDelegateForFunctionPointer(fptr, typeof(DecryptVerifyUpdateDelegate));
                fptr = GetProcAddress(this.libraryHandle, "C_GenerateKey");
                if (fptr == IntPtr.Zero) throw new ErrorCodeException(202, "Invalid library: Cannot load C_GenerateKey function.");
                this.cGenerateKey = (GenerateKeyDelegate)Marshal.GetDelegateForFunctionPointer(fptr, typeof(GenerateKeyDelegate));
                fptr = GetProcAddress(this.libraryHandle, "C_GenerateKeyPair");
                if (fptr == IntPtr.Zero) throw new ErrorCodeException(202, "Invalid library: Cannot load C_GenerateKeyPair function.");
                this.cGenerateKeyPair = (GenerateKeyPairDelegate)Marshal.GetDelegateForFunctionPointer(fptr, typeof(GenerateKeyPairDelegate));
                fptr = GetProcAddress(this.libraryHandle, "C_WrapKey");
                if (fptr == IntPtr.Zero) throw new ErrorCodeException(202, "Invalid library: Cannot load C_WrapKey function.");
                this.cWrapKey = (WrapKeyDelegate)Marshal.GetDelegateForFunctionPointer(fptr, typeof(WrapKeyDelegate));
                fptr = GetProcAddress(this.libraryHandle, "C_UnwrapKey");
                if (fptr == IntPtr.Zero) throw new ErrorCodeException(202, "Invalid library: Cannot load C_UnwrapKey function.");
                this.cUnwrapKey = (UnwrapKeyDelegate)Marshal.GetDelegateForFunctionPointer(fptr, typeof(UnwrapKeyDelegate));
                fptr = GetProcAddress(this.libraryHandle, "C_DestroyObject");
                if (fptr == IntPtr.Zero) throw new ErrorCodeException(202, "Invalid library: Cannot load C_DestroyObject function.");
                this.cDestroyObject = (DestroyObjectDelegate)Marshal.GetDelegateForFunctionPointer(fptr, typeof(DestroyObjectDelegate));
                fptr = GetProcAddress(this.libraryHandle, "C_WaitForSlotEvent");
                if (fptr == IntPtr.Zero) throw new ErrorCodeException(202, "Invalid library: Cannot load C_WaitForSlotEvent function.");
                this.cWaitForSlotEvent = (WaitForSlotEventDelegate)Marshal.GetDelegateForFunctionPointer(fptr, typeof(WaitForSlotEventDelegate));

                // C_Initialize with null init args. Both CKR_OK and
                // CKR_CRYPTOKI_ALREADY_INITIALIZED count as success; any other code becomes error
                // 900 with the code appended.
                int ret = this.cInitialize(IntPtr.Zero);
                if ((ret != CKR_OK) && (ret != CKR_CRYPTOKI_ALREADY_INITIALIZED))
                {
                    throw new ErrorCodeException(900, "Failed to initialize the PKCS#11 library, ErrroCode: " + ret);
                }
            }
            catch (Exception ex)
            {
                // On any failure the path is cleared so EnsureDllPath rejects later calls, and
                // cFinalize is dropped so a later Reset does not call C_Finalize. The module is
                // then unloaded and the exception rethrown wrapped in an ErrorCodeException.
                this.dllPath = "";
                this.cFinalize = null;
                if (this.libraryHandle != IntPtr.Zero)
                {
                    FreeLibrary(this.libraryHandle);
                    this.libraryHandle = IntPtr.Zero;
                }
                throw new ErrorCodeException(ex);
            }
            #endregion
        }

        /// <summary>
        /// Guard at the start of every public operation. An empty path means no module was loaded,
        /// or the last load failed.
        /// </summary>
        private void EnsureDllPath()
        {
            if (TextUtil.IsNullOrEmpty(this.dllPath)) throw new ErrorCodeException(202, "Please set DllPath first.");
        }

        /// <summary>
        /// Turns a return code into an exception. Zero returns normally, and every other code
        /// throws error 900 with the function name and the code's symbolic name. For example, 0xA0
        /// from C_Login gives "Failed to call function C_Login: CKR_PIN_INCORRECT(0x000000A0)".
        /// </summary>
        private void CheckResult(int ret, string functionName)
        {
            string msg = "Failed to call function " + functionName + ": ";
            switch (ret)
            {
                case 0x00000000: return;
                case 0x00000001: msg += "CKR_CANCEL(0x00000001)"; break;
                case 0x00000002: msg += "CKR_HOST_MEMORY(0x00000002)"; break;
                case 0x00000003: msg += "CKR_SLOT_ID_INVALID(0x00000003)"; break;
                case 0x00000005: msg += "CKR_GENERAL_ERROR(0x00000005)"; break;
                case 0x00000006: msg += "CKR_FUNCTION_FAILED(0x00000006)"; break;
                case 0x00000007: msg += "CKR_ARGUMENTS_BAD(0x00000007)"; break;
                case 0x00000008: msg += "CKR_NO_EVENT(0x00000008)"; break;
                case 0x00000009: msg += "CKR_NEED_TO_CREATE_THREADS(0x00000009)"; break;
                case 0x0000000A: msg += "CKR_CANT_LOCK(0x0000000A)"; break;
                case 0x00000010: msg += "CKR_ATTRIBUTE_READ_ONLY(0x00000010)"; break;
                case 0x00000011: msg += "CKR_ATTRIBUTE_SENSITIVE(0x00000011)"; break;
                case 0x00000012: msg += "CKR_ATTRIBUTE_TYPE_INVALID(0x00000012)"; break;
                case 0x00000013: msg += "CKR_ATTRIBUTE_VALUE_INVALID(0x00000013)"; break;
                case 0x00000020: msg += "CKR_DATA_INVALID(0x00000020)"; break;
                case 0x00000021: msg += "CKR_DATA_LEN_RANGE(0x00000021)"; break;
                case 0x00000030: msg += "CKR_DEVICE_ERROR(0x00000030)"; break;
                case 0x00000031: msg += "CKR_DEVICE_MEMORY(0x00000031)"; break;
                case 0x00000032: msg += "CKR_DEVICE_REMOVED(0x00000032)"; break;
                case 0x00000040: msg += "CKR_ENCRYPTED_DATA_INVALID(0x00000040)"; break;
                case 0x00000041: msg += "CKR_ENCRYPTED_DATA_LEN_RANGE(0x00000041)"; break;
                case 0x00000050: msg += "CKR_FUNCTION_CANCELED(0x00000050)"; break;
                case 0x00000051: msg += "CKR_FUNCTION_NOT_PARALLEL(0x00000051)"; break;
                case 0x00000054: msg += "CKR_FUNCTION_NOT_SUPPORTED(0x00000054)"; break;
                case 0x00000060: msg += "CKR_KEY_HANDLE_INVALID(0x00000060)"; break;
                case 0x00000062: msg += "CKR_KEY_SIZE_RANGE(0x00000062)"; break;
                case 0x00000063: msg += "CKR_KEY_TYPE_INCONSISTENT(0x00000063)"; break;
                case 0x00000064: msg += "CKR_KEY_NOT_NEEDED(0x00000064)"; break;
                case 0x00000065: msg += "CKR_KEY_CHANGED(0x00000065)"; break;
                case 0x00000066: msg += "CKR_KEY_NEEDED(0x00000066)"; break;
                case 0x00000067: msg += "CKR_KEY_INDIGESTIBLE(0x00000067)"; break;
                case 0x00000068: msg += "CKR_KEY_FUNCTION_NOT_PERMITTED(0x00000068)"; break;
                case 0x00000069: msg += "CKR_KEY_NOT_WRAPPABLE(0x00000069)"; break;
                case 0x0000006A: msg += "CKR_KEY_UNEXTRACTABLE(0x0000006A)"; break;
                case 0x00000070: msg += "CKR_MECHANISM_INVALID(0x00000070)"; break;
                case 0x00000071: msg += "CKR_MECHANISM_PARAM_INVALID(0x00000071)"; break;
                case 0x00000082: msg += "CKR_OBJECT_HANDLE_INVALID(0x00000082)"; break;
                case 0x00000090: msg += "CKR_OPERATION_ACTIVE(0x00000090)"; break;
                case 0x00000091: msg += "CKR_OPERATION_NOT_INITIALIZED(0x00000091)"; break;
                case 0x000000A0: msg += "CKR_PIN_INCORRECT(0x000000A0)"; break;
                case 0x000000A1: msg += "CKR_PIN_INVALID(0x000000A1)"; break;
                case 0x000000A2: msg += "CKR_PIN_LEN_RANGE(0x000000A2)"; break;
                case 0x000000A3: msg += "CKR_PIN_EXPIRED(0x000000A3)"; break;
                case 0x000000A4: msg += "CKR_PIN_LOCKED(0x000000A4)"; break;
                case 0x000000B0: msg += "CKR_SESSION_CLOSED(0x000000B0)"; break;
                case 0x000000B1: msg += "CKR_SESSION_COUNT(0x000000B1)"; break;
                case 0x000000B3: msg += "CKR_SESSION_HANDLE_INVALID(0x000000B3)"; break;
                case 0x000000B4: msg += "CKR_SESSION_PARALLEL_NOT_SUPPORTED(0x000000B4)"; break;
                case 0x000000B5: msg += "CKR_SESSION_READ_ONLY(0x000000B5)"; break;
                case 0x000000B6: msg += "CKR_SESSION_EXISTS(0x000000B6)"; break;
                case 0x000000B7: msg += "CKR_SESSION_READ_ONLY_EXISTS(0x000000B7)"; break;
                case 0x000000B8: msg += "CKR_SESSION_READ_WRITE_SO_EXISTS(0x000000B8)"; break;
                case 0x000000C0: msg += "CKR_SIGNATURE_INVALID(0x000000C0)"; break;
                case 0x000000C1: msg += "CKR_SIGNATURE_LEN_RANGE(0x000000C1)"; break;
                case 0x000000D0: msg += "CKR_TEMPLATE_INCOMPLETE(0x000000D0)"; break;
                case 0x000000D1: msg += "CKR_TEMPLATE_INCONSISTENT(0x000000D1)"; break;
                case 0x000000E0: msg += "CKR_TOKEN_NOT_PRESENT(0x000000E0)"; break;
                case 0x000000E1: msg += "CKR_TOKEN_NOT_RECOGNIZED(0x000000E1)"; break;
                case 0x000000E2: msg += "CKR_TOKEN_WRITE_PROTECTED(0x000000E2)"; break;
                case 0x000000F0: msg += "CKR_UNWRAPPING_KEY_HANDLE_INVALID(0x000000F0)"; break;
                case 0x000000F1: msg += "CKR_UNWRAPPING_KEY_SIZE_RANGE(0x000000F1)"; break;
                case 0x000000F2: msg += "CKR_UNWRAPPING_KEY_TYPE_INCONSISTENT(0x000000F2)"; break;
                case 0x00000100: msg += "CKR_USER_ALREADY_LOGGED_IN(0x00000100)"; break;
                case 0x00000101: msg += "CKR_USER_NOT_LOGGED_IN(0x00000101)"; break;
                case 0x00000102: msg += "CKR_USER_PIN_NOT_INITIALIZED(0x00000102)"; break;
                case 0x00000103: msg += "CKR_USER_TYPE_INVALID(0x00000103)"; break;
                case 0x00000104: msg += "CKR_USER_ANOTHER_ALREADY_LOGGED_IN(0x00000104)"; break;
                case 0x00000105: msg += "CKR_USER_TOO_MANY_TYPES(0x00000105)"; break;
                case 0x00000110: msg += "CKR_WRAPPED_KEY_INVALID(0x00000110)"; break;
                case 0x00000112: msg += "CKR_WRAPPED_KEY_LEN_RANGE(0x00000112)"; break;
                case 0x00000113: msg += "CKR_WRAPPING_KEY_HANDLE_INVALID(0x00000113)"; break;
                case 0x00000114: msg += "CKR_WRAPPING_KEY_SIZE_RANGE(0x00000114)"; break;
                case 0x00000115: msg += "CKR_WRAPPING_KEY_TYPE_INCONSISTENT(0x00000115)"; break;
                case 0x00000120: msg += "CKR_RANDOM_SEED_NOT_SUPPORTED(0x00000120)"; break;
                case 0x00000121: msg += "CKR_RANDOM_NO_RNG(0x00000121)"; break;
                case 0x00000130: msg += "CKR_DOMAIN_PARAMS_INVALID(0x00000130)"; break;
                case 0x00000150: msg += "CKR_BUFFER_TOO_SMALL(0x00000150)"; break;
                case 0x00000160: msg += "CKR_SAVED_STATE_INVALID(0x00000160)"; break;
                case 0x00000170: msg += "CKR_INFORMATION_SENSITIVE(0x00000170)"; break;
                case 0x00000180: msg += "CKR_STATE_UNSAVEABLE(0x00000180)"; break;
                case 0x00000190: msg += "CKR_CRYPTOKI_NOT_INITIALIZED(0x00000190)"; break;
                case 0x00000191: msg += "CKR_CRYPTOKI_ALREADY_INITIALIZED(0x00000191)"; break;
                case 0x000001A0: msg += "CKR_MUTEX_BAD(0x000001A0)"; break;
                case 0x000001A1: msg += "CKR_MUTEX_NOT_LOCKED(0x000001A1)"; break;
                case 0x000001B0: msg += "CKR_NEW_PIN_MODE(0x000001B0)"; break;
                case 0x000001B1: msg += "CKR_NEXT_OTP(0x000001B1)"; break;
                case 0x00000200: msg += "CKR_FUNCTION_REJECTED(0x00000200)"; break;
                // Codes not listed above are printed as 8 hex digits; for example, 0x80000001
                // gives "CKR_VENDOR_DEFINED(0x80000001)".
                default: msg += "CKR_VENDOR_DEFINED(0x" + ret.ToString("X8") + ")"; break;
            }
            throw new ErrorCodeException(900, msg);
        }

        /// <summary>
        /// Clears per-login state: PIN, login flag, chosen slot, the ApplyConfig values, buffers
        /// and collected objects. It neither closes the session nor touches the module, so Logout
        /// closes the session before calling this.
        /// </summary>
        private void ResetSession()
        {
            this.pin = "";
            this.loggedIn = false;
            this.selectedIndex = -1;
            this.slotId = InvalidSlotId;
            this.mode = 1;
            this.keyId = SecurityProviderBase.EmptyBytes;
            this.keyLength = -1;
            this.algorithmParameter = SecurityProviderBase.EmptyBytes;
            this.dataBuffer = SecurityProviderBase.EmptyBytes;
            this.resultBuffer = SecurityProviderBase.EmptyBytes;
            this.objects.Clear();
        }

        /// <summary>
        /// Builds one CK_ATTRIBUTE. A non-empty value is copied into a new unmanaged buffer that
        /// belongs to the attribute until FreeAttributes. A null or empty value gives length 0 and
        /// a null pointer, the form GetAttributes uses to ask the module for value lengths.
        /// </summary>
        private Attribute CreateAttribute(int type, byte[] value)
        {
            Attribute attr = new Attribute();
            attr.type = type;
            if (value != null && value.Length > 0)
            {
                attr.valueLength = value.Length;
                attr.valuePointer = Marshal.AllocHGlobal(value.Length);
                Marshal.Copy(value, 0, attr.valuePointer, value.Length);
            }
            else
            {
                attr.valueLength = 0;
                attr.valuePointer = IntPtr.Zero;
            }
            return attr;
        }

        /// <summary>
        /// Copies the structs into one contiguous unmanaged block, spaced by
        /// Marshal.SizeOf(Attribute). With Pack 1 in a 64-bit process each struct takes 4 + 8 + 4 =
        /// 16 bytes, so three attributes sit at offsets 0, 16 and 32. Only the value pointers are
        /// copied, not the buffers they point to. The caller frees the block with FreeHGlobal,
        /// separately from FreeAttributes.
        /// </summary>
        private IntPtr MarshalAttributes(Attribute[] attrs)
        {
            IntPtr pArray = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Attribute)) * attrs.Length);
            long ptr = pArray.ToInt64();
            for (int i = 0; i < attrs.Length; i++)
            {
                IntPtr p = new IntPtr(ptr + (i * Marshal.SizeOf(typeof(Attribute))));
                Marshal.StructureToPtr((object)attrs[i], p, false);
            }
            return pArray;
        }

        /// <summary>
        /// Frees each value buffer and zeroes its pointer in the array, so running this twice on
        /// the same array frees nothing twice. The block made by MarshalAttributes is not freed
        /// here.
        /// </summary>
        private void FreeAttributes(Attribute[] attrs)
        {
            for (int i = 0; i < attrs.Length; i++)
            {
                if (attrs[i].valuePointer != IntPtr.Zero) Marshal.FreeHGlobal(attrs[i].valuePointer);
                attrs[i].valuePointer = IntPtr.Zero;
            }
        }

        /// <summary>
        /// The reverse of MarshalAttributes. The value pointers in the result refer to the same
        /// unmanaged buffers as the block's entries.
        /// </summary>
        private Attribute[] ReadAttributes(IntPtr pArray, int count)
        {
            Attribute[] rs = new Attribute[count];
            long ptr = pArray.ToInt64();
            for (int i = 0; i < count; i++)
            {
                IntPtr p = new IntPtr(ptr + (i * Marshal.SizeOf(typeof(Attribute))));
                rs[i] = (Attribute)Marshal.PtrToStructure(p, typeof(Attribute));
            }
            return rs;
        }

        /// <summary>
        /// Reads the listed attributes of one object in two calls: the first reads each value's
        /// length, then a buffer of that length is allocated per attribute and the second call
        /// fills them. The caller owns the returned buffers and must pass the result to
        /// FreeAttributes; the temporary block is freed here.
        /// </summary>
        private Attribute[] GetAttributes(ulong objId, int[] attrTypes)
        {
            IntPtr pArray = IntPtr.Zero;
            Attribute[] attrs = null;
            try
            {
                attrs = new Attribute[attrTypes.Length];
                for (int i = 0; i < attrs.Length; i++)
                {
                    attrs[i] = this.CreateAttribute(attrTypes[i], null);
                }
                IntPtr hObject = new IntPtr((long)objId);
                IntPtr count = new IntPtr(attrs.Length);

                pArray = this.MarshalAttributes(attrs);
                // With every value pointer null, the module writes only the needed length into
                // each entry's valueLength.
                int ret = this.cGetAttributeValue(this.session, hObject, pArray, count);
                CheckResult(ret, "C_GetAttributeValue");

                Attribute[] temp = this.ReadAttributes(pArray, attrs.Length);
                for (int i = 0; i < attrs.Length; i++)
                {
                    // The lengths are copied back from the unmanaged block into attrs, because
                    // attrs itself was only copied out and still holds zeros.
                    attrs[i].valueLength = temp[i].valueLength;
                    attrs[i].valuePointer = Marshal.AllocHGlobal(attrs[i].valueLength); // must free memory
                }
                // The block is freed and rebuilt because the entries now carry new buffer pointers
                // that must be copied out again.
                Marshal.FreeHGlobal(pArray);
                pArray = IntPtr.Zero;

                pArray = this.MarshalAttributes(attrs);
                ret = this.cGetAttributeValue(this.session, hObject, pArray, count);
                CheckResult(ret, "C_GetAttributeValue");

                // The returned structs carry the same buffer pointers as attrs, so freeing the
                // returned array releases those buffers.
                return this.ReadAttributes(pArray, attrs.Length);
            }
            finally
            {
                if (pArray != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pArray);
                    pArray = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Runs one search on the current session: C_FindObjectsInit with the template, then one
        /// handle per C_FindObjects call until none is left, then C_FindObjectsFinal. It returns an
        /// empty array when nothing matches. The template's value buffers stay owned by the caller.
        /// </summary>
        private ulong[] FindObjects(Attribute[] attrs)
        {
            List<ulong> found = new List<ulong>();
            int ret;
            IntPtr pArray = IntPtr.Zero;
            try
            {
                // Only the contiguous template block is freed in the finally block;
                // FindObjectsInit has already taken the template by then.
                pArray = this.MarshalAttributes(attrs);
                ret = this.cFindObjectsInit(this.session, pArray, new IntPtr(attrs.Length));
                CheckResult(ret, "C_FindObjectsInit");
            }
            finally
            {
                if (pArray != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pArray);
                    pArray = IntPtr.Zero;
                }
            }
            IntPtr[] objectIds = new IntPtr[] { IntPtr.Zero };
            IntPtr pCount = IntPtr.Zero;
            // Asks for a single handle per call, so the one-element buffer above is always large
            // enough.
            IntPtr MAX_OBJECT_COUNT = new IntPtr(1);
            while (true)
            {
                ret = this.cFindObjects(this.session, objectIds, MAX_OBJECT_COUNT, ref pCount);
                // Stops on an error as well as at the end of the results. Such an error is not
                // reported, and only the handles found so far are returned.
                if (ret != CKR_OK || (long)pCount != 1L)
                    break;
                // The handle goes through long to ulong, the type the rest of the class uses for
                // object handles.
                found.Add((ulong)(long)objectIds[0]);
            }
            // Runs after the loop in every case, because a session allows only one active search
            // at a time and the next FindObjectsInit would otherwise fail.
            ret = this.cFindObjectsFinal(this.session);
            CheckResult(ret, "C_FindObjectsFinal");
            return found.ToArray();
        }

        /// <summary>
        /// Finds token certificates with the given CKA_ID, reads the DER CKA_VALUE of the first
        /// match and returns it as PEM with the CERTIFICATE label. Returns "" when no certificate
        /// matches.
        /// </summary>
        private string GetCertificatePem(byte[] bCertId)
        {
            string ret = "";
            Attribute[] attrs = null;
            try
            {
                Attribute attr1 = this.CreateAttribute(CKA_CLASS, BitConverter.GetBytes(CKO_CERTIFICATE));
                Attribute attr2 = this.CreateAttribute(CKA_TOKEN, new byte[] { 1 });
                Attribute attr3 = this.CreateAttribute(CKA_ID, bCertId);

                attrs = new Attribute[3];
                attrs[0] = attr1;
                attrs[1] = attr2;
                attrs[2] = attr3;

                ulong[] objIds = this.FindObjects(attrs);
                if (objIds.Length > 0)
                {
                    int[] attrTypes = new int[1];
                    attrTypes[0] = CKA_VALUE;
                    Attribute[] rsArray = null;
                    try
                    {
                        rsArray = this.GetAttributes(objIds[0], attrTypes);
                        byte[] bValue = new byte[rsArray[0].valueLength];
                        Marshal.Copy(rsArray[0].valuePointer, bValue, 0, bValue.Length);
                        return TextUtil.GetString(TextUtil.ToPem(bValue, "CERTIFICATE"));
                    }
                    finally { if (rsArray != null) this.FreeAttributes(rsArray); }
                }
            }
            finally { if (attrs != null) this.FreeAttributes(attrs); }
            return ret;
        }

        /// <summary>
        /// Looks up the public key with the same ID and exports it, letting ExportPublicKey read
        /// the key type from the token. Returns "" when no public key has that ID.
        /// </summary>
        private string GetPublicKeyPem(byte[] bCertId)
        {
            ulong obj = this.FindKeyHandle(bCertId, false);
            if (obj == 0) return "";
            return this.ExportPublicKey(obj, -1);
        }

        /// <summary>
        /// Returns the first token object of the private-key or public-key class with the given ID.
        /// Callers read 0 as not found.
        /// </summary>
        private ulong FindKeyHandle(byte[] id, bool privKey)
        {
            Attribute[] attrs = null;
            try
            {
                Attribute attr1 = this.CreateAttribute(CKA_CLASS, BitConverter.GetBytes(privKey ? CKO_PRIVATE_KEY : CKO_PUBLIC_KEY));
                Attribute attr2 = this.CreateAttribute(CKA_TOKEN, new byte[] { 1 });
                Attribute attr3 = this.CreateAttribute(CKA_ID, id);

                attrs = new Attribute[3];
                attrs[0] = attr1;
                attrs[1] = attr2;
                attrs[2] = attr3;

                ulong[] objIds = this.FindObjects(attrs);
                return objIds.Length > 0 ? objIds[0] : 0;
            }
            finally { if (attrs != null) this.FreeAttributes(attrs); }
        }

        /// <summary>
        /// Builds a PEM public key from a key handle. A negative keyType means CKA_KEY_TYPE is read
        /// from the token first. RSA and EC keys are handled; any other type gives "".
        /// </summary>
        private string ExportPublicKey(ulong id, int keyType)
        {
            Attribute[] rsArray;
            if (keyType < 0)
            {
                rsArray = null;
                try
                {
                    int[] attrTypes1 = new int[1]; attrTypes1[0] = CKA_KEY_TYPE;
                    rsArray = this.GetAttributes(id, attrTypes1);
                    keyType = Marshal.ReadInt32(rsArray[0].valuePointer);
                }
                finally
                {
                    if (rsArray != null) this.FreeAttributes(rsArray);
                }
            }
            if (keyType == CKK_RSA)
            {
                int[] attrTypes = new int[2];
                attrTypes[0] = CKA_MODULUS;
                attrTypes[1] = CKA_PUBLIC_EXPONENT;
                rsArray = null;
                try
                {
                    rsArray = this.GetAttributes(id, attrTypes);
                    RSAParameters rsaPub = new RSAParameters();
                    rsaPub.Modulus = new byte[rsArray[0].valueLength];
                    Marshal.Copy(rsArray[0].valuePointer, rsaPub.Modulus, 0, rsaPub.Modulus.Length);
                    rsaPub.Exponent = new byte[rsArray[1].valueLength];
                    Marshal.Copy(rsArray[1].valuePointer, rsaPub.Exponent, 0, rsaPub.Exponent.Length);
                    // Modulus and exponent are passed on as read; PKCS#11 stores these integers
                    // big-endian.
                    CryptoUtil.NormalizeRsaParameters(ref rsaPub);
                    return AsnKeyEncoder.EncodeRsaPem(rsaPub);
                }
                finally
                {
                    if (rsArray != null) this.FreeAttributes(rsArray);
                }
            }
            else if (keyType == CKK_ECDSA)
            {
                int[] attrTypes = new int[2];
                attrTypes[0] = CKA_EC_PARAMS;
                attrTypes[1] = CKA_EC_POINT;
                Attribute[] rsArray3 = null;
                CurveKeyPair kp = new CurveKeyPair();
                try
                {
                    rsArray3 = this.GetAttributes(id, attrTypes);
                    byte[] bTemp = new byte[rsArray3[0].valueLength];
                    Marshal.Copy(rsArray3[0].valuePointer, bTemp, 0, bTemp.Length);
                    BerStream st = new BerStream(bTemp);
                    st.ParseChildren();
                    // CKA_EC_PARAMS holds either explicit domain parameters as a SEQUENCE (tag
                    // 0x30), which are converted to a curve id, or a named-curve object
                    // identifier, which is read as text.
                    if (st.GetTag() == 0x30)
                    {
                        EcDomainParameters param = AsnKeyEncoder.DecodeEcKeyBlob(st.ReadContent());
                        kp.AlgorithmId = EcKeyData.GetCurveIdFromParameters(param);
                    }
                    else
                    {
                        kp.SetAlgorithmOid(st.ReadOidText());
                    }
                    bTemp = new byte[rsArray3[1].valueLength];
                    Marshal.Copy(rsArray3[1].valuePointer, bTemp, 0, bTemp.Length);
                    st = new BerStream(bTemp);
                    st.ParseChildren();
                    // PKCS#11 stores CKA_EC_POINT as a DER OCTET STRING, so the string's content
                    // (the encoded point) is what gets imported.
                    kp.ImportSignature(st.ReadContent());
                    return AsnKeyEncoder.ExportEcPem(kp, true);
                }
                finally
                {
                    if (rsArray3 != null) this.FreeAttributes(rsArray3);
                }
            }
            else return "";
        }

        /// <summary>
        /// A null or empty ID returns "" without any search. A certificate with the ID is preferred
        /// over a bare public key.
        /// </summary>
        private string GetKeyPem(byte[] bCertId)
        {
            if (bCertId == null || bCertId.Length == 0) return "";
            string cert = this.GetCertificatePem(bCertId);
            if (!TextUtil.IsNullOrEmpty(cert)) return cert;
            else return this.GetPublicKeyPem(bCertId);
        }

#endregion

        /// <summary>
        /// All module functions are called through Cdecl delegates that return the CK_RV code as
        /// int.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int GetTokenInfoDelegate(IntPtr slotId, IntPtr pInfo);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int GetAttributeValueDelegate(IntPtr session, IntPtr objectHandle, IntPtr pTemplate, IntPtr count);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int CloseSessionDelegate(IntPtr session);

        /// <summary>
        /// Callback type for C_OpenSession; Login passes null for it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int NotifyDelegate(uint session, uint eventType, IntPtr pApplication);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int FinalizeDelegate(IntPtr pReserved);

        /// <summary>
        /// phSession receives the new session handle; Login passes this.session by reference so the
        /// field is set directly.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int OpenSessionDelegate(IntPtr slotId, IntPtr flags, IntPtr pApplication, NotifyDelegate notify, ref IntPtr phSession);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int VerifyInitDelegate(IntPtr session, IntPtr pMechanism, IntPtr hKey);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int FindObjectsFinalDelegate(IntPtr session);

        /// <summary>
        /// The module writes up to maxCount handles into phObject and the number written into
        /// pCount.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int FindObjectsDelegate(IntPtr session, IntPtr[] phObject, IntPtr maxCount, ref IntPtr pCount);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int GetSlotInfoDelegate(IntPtr slotId, IntPtr pInfo);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int VerifyDelegate(IntPtr session, byte[] pData, IntPtr dataLen, byte[] pSignature, IntPtr sigLen);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int SignInitDelegate(IntPtr session, IntPtr pMechanism, IntPtr keyHandle);

        /// <summary>
        /// tokenPresent restricts the list to slots holding a token. A null list asks only for the
        /// count, which is written to pulCount.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int GetSlotListDelegate(bool tokenPresent, uint[] pSlotList, ref IntPtr pulCount);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int FindObjectsInitDelegate(IntPtr session, IntPtr pTemplate, IntPtr count);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int LogoutDelegate(IntPtr session);

        /// <summary>
        /// The signature goes to an unmanaged buffer supplied by the caller, and sigLen is passed
        /// in and updated by the module.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int SignDelegate(IntPtr session, byte[] pData, IntPtr dataLen, IntPtr pSignature, ref IntPtr sigLen);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int LoginDelegate(IntPtr session, IntPtr userType, string pin, IntPtr pinLen);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int InitializeDelegate(IntPtr pInitArgs);

        /// <summary>
        /// Mirrors CK_SLOT_INFO with no padding. The text fields are fixed-size and space-padded:
        /// 64 bytes of description and 32 of manufacturer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct SlotInfo
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] slotDescription;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] manufacturerId;
            /// <summary>
            /// IsBlocking tests bit 0x2 of this field to report whether the device is removable.
            /// </summary>
            public int flags;
            public Version2 hardwareVersion;
            public Version2 firmwareVersion;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int WrapKeyDelegate(IntPtr session, IntPtr pMechanism, IntPtr hWrappingKey, IntPtr hKey, IntPtr pWrappedKey, ref IntPtr pulWrappedKeyLen);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int DestroyObjectDelegate(IntPtr session, IntPtr objectHandle);

        /// <summary>
        /// Each version part is a one-element array, so one byte each, read through element 0.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct Version2
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public byte[] major;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public byte[] minor;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int EncryptDelegate(IntPtr session, byte[] pData, IntPtr dataLen, IntPtr pEncryptedData, ref IntPtr encryptedDataLen);

        /// <summary>
        /// Mirrors CK_ATTRIBUTE with no padding. CreateAttribute builds it, MarshalAttributes
        /// copies it out, and GetAttributes fills in its buffer and length.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct Attribute
        {
            public int type;
            public IntPtr valuePointer;
            public int valueLength;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int GenerateKeyDelegate(IntPtr session, IntPtr pMechanism, IntPtr pTemplate, IntPtr ulCount, ref IntPtr phKey);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int DecryptDelegate(IntPtr session, byte[] pEncryptedData, IntPtr encryptedDataLen, IntPtr pData, ref IntPtr dataLen);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int DecryptVerifyUpdateDelegate(IntPtr session, byte[] pEncryptedPart, IntPtr encryptedPartLen, IntPtr pPart, ref IntPtr pPartLen);

        /// <summary>
        /// Takes a flags value, an out slot id for the slot with the event, and a reserved pointer.
        /// MonitorSlots passes the non-blocking flag and a null reserved pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int WaitForSlotEventDelegate(IntPtr flags, ref uint pSlot, IntPtr pReserved);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int SignEncryptUpdateDelegate(IntPtr session, byte[] pPart, IntPtr partLen, IntPtr pEncryptedPart, ref IntPtr encryptedPartLen);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int EncryptInitDelegate(IntPtr session, IntPtr pMechanism, IntPtr hKey);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int GenerateKeyPairDelegate(IntPtr session, IntPtr pMechanism, IntPtr pPublicKeyTemplate, IntPtr ulPublicKeyAttributeCount, IntPtr pPrivateKeyTemplate, IntPtr ulPrivateKeyAttributeCount, ref IntPtr phPublicKey, ref IntPtr phPrivateKey);

        /// <summary>
        /// Mirrors CK_TOKEN_INFO with no padding. Label, manufacturer, model and serial number are
        /// space-padded text that IsBlocking trims, while BuildTokenDetails stores them raw.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct TokenInfo
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] label;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] manufacturerId;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] model;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] serialNumber;
            public IntPtr flags;
            public IntPtr maxSessionCount;
            public IntPtr sessionCount;
            public IntPtr maxRwSessionCount;
            public IntPtr rwSessionCount;
            public IntPtr maxPinLength;
            public IntPtr minPinLength;
            public IntPtr totalPublicMemory;
            public IntPtr freePublicMemory;
            public IntPtr totalPrivateMemory;
            public Version2 hardwareVersion;
            public Version2 firmwareVersion;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] utcTime;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int UnwrapKeyDelegate(IntPtr session, IntPtr pMechanism, IntPtr hUnwrappingKey, IntPtr pWrappedKey, IntPtr pulWrappedKeyLen, IntPtr pTemplate, IntPtr ulAttributeCount, ref IntPtr phKey);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int DecryptInitDelegate(IntPtr session, IntPtr pMechanism, IntPtr hKey);
    }
}
