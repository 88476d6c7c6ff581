/*
 * Loads a native branding library through BrandingHelper, binds its GetImage and UpdatePinProperty
 * exports to delegates, and uses them to retitle and re-icon WinForms forms and WPF windows. One
 * shared instance from GetBrandingHelperUI holds the library handle and both delegates. Init must
 * succeed before GetImage or UpdatePinProperty return anything but null or -1. Each ApplyBranding
 * overload takes the same path: get the instance, Init, set the title from BrandName, fetch icons,
 * send WM_SETICON, then optionally update the pin property, absorbing any exception.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace BrandingHelperUI
{
    public sealed class BrandingHelperUI
    {
        /// <summary>
        /// Both ApplyBranding overloads pass this to GetImage as the image type; it is 0 until a
        /// caller assigns it.
        /// </summary>
        public static int CWA_CoreBrandingIcon;
        /// <summary>
        /// The window message's wParam picks the slot: ICON_SMALL (0) for the title bar and
        /// ICON_BIG (1) for Alt+Tab and the taskbar.
        /// </summary>
        private const uint WM_SETICON = 0x0080;
        private const int ICON_SMALL = 0;
        private const int ICON_BIG = 1;

        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)]
        static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, int wParam, IntPtr lParam);

        /// <summary>
        /// StdCall with Unicode marshalling must match the native export; the returned IntPtr is an
        /// icon handle handed to Icon.FromHandle.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private delegate IntPtr GetImageHandler(int imageType, int cx, int cy);

        /// <summary>
        /// CharSet.Unicode makes the string reach native code as a UTF-16 pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private delegate int UpdatePinPropertyHandler(IntPtr hWnd, string strAppUserModelID);

        /// <summary>
        /// Stays IntPtr.Zero until GetBrandingDLLHandle returns a loaded module.
        /// </summary>
        private IntPtr _hObrotroBrandHelper;
        private GetImageHandler _PtrGetImageHandler;
        private UpdatePinPropertyHandler _PtrUpdatePinProperty;

        /// <summary>
        /// Created on the first GetBrandingHelperUI call and reused afterwards, so every caller
        /// shares one loaded library.
        /// </summary>
        private static BrandingHelperUI _ClassInstance;

        private BrandingHelperUI()
        {
            _hObrotroBrandHelper = IntPtr.Zero;
        }

        private bool IntializeBrandingUILibrary(string path, bool isIndependentBrowser = false)
        {
            // Returns early only when both the handle and the GetImage delegate are set. If an
            // export lookup failed, the delegate stays null and the next Init retries the whole
            // load.
            if (this._hObrotroBrandHelper != IntPtr.Zero &&  this._PtrGetImageHandler != null)
            {
                return true;
            }

            bool retValue = false;
            try
            {
                this._hObrotroBrandHelper = BrandingHelper.BrandingHelper.GetBrandingDLLHandle(path, isIndependentBrowser);
                if (this._hObrotroBrandHelper != IntPtr.Zero)
                {
                    IntPtr pImageHandler = BrandingHelper.BrandingHelper.GetProcAddress(this._hObrotroBrandHelper, "GetImage");
                    IntPtr pUpdatePinProperty = BrandingHelper.BrandingHelper.GetProcAddress(this._hObrotroBrandHelper, "UpdatePinProperty");
                    // The two delegates are assigned only together, so a null GetImage delegate
                    // also means UpdatePinProperty is unbound.
                    if (pImageHandler != IntPtr.Zero && pUpdatePinProperty != IntPtr.Zero)
                    {
                        this._PtrGetImageHandler = (GetImageHandler)Marshal.GetDelegateForFunctionPointer(pImageHandler, typeof(GetImageHandler));
                        this._PtrUpdatePinProperty = (UpdatePinPropertyHandler)Marshal.GetDelegateForFunctionPointer(pUpdatePinProperty, typeof(UpdatePinPropertyHandler));
                        retValue = true;
                    }
                }
            }
            catch { }
            // False covers three cases: no handle, a missing export, or any exception during
            // loading.
            return retValue;
        }

        public static BrandingHelperUI GetBrandingHelperUI()
        {
            if (_ClassInstance == null)
            {
                _ClassInstance = new BrandingHelperUI();
            }
            return _ClassInstance;
        }

        public bool Init(string path = "", bool isIndependentBrowser = false)
        {
            return IntializeBrandingUILibrary(path, isIndependentBrowser);
        }

        public Icon GetImage(int imageType, int cx = 0, int cy = 0)
        {
            Icon imageIcon = null;
            if (_PtrGetImageHandler != null)
            {
                // Icon.FromHandle wraps the native handle without taking ownership of it.
                imageIcon = Icon.FromHandle(_PtrGetImageHandler(imageType, cx, cy));
            }
            return imageIcon;
        }

        public int UpdatePinProperty(IntPtr hWnd, string strAppUserModelID)
        {
            // -1 signals that Init has not bound the native function.
            int retval = -1;
            if (this._PtrUpdatePinProperty != null)
            {
                retval = this._PtrUpdatePinProperty(hWnd, strAppUserModelID);
            }
            return retval;
        }

        public static void ApplyBranding(System.Windows.Forms.Form DialogObj, bool bUpdateBrandName = true, bool bUpdatePinProerty = false)
        {

            try
            {
                if (DialogObj != null)
                {
                    BrandingHelperUI brandingHelper = BrandingHelperUI.GetBrandingHelperUI();
                    if (brandingHelper.Init())
                    {
                        if (bUpdateBrandName)
                        {
                            // The title changes even when the icon step below is skipped.
                            DialogObj.Text = BrandingHelperUI.BrandName;
                        }

                        Icon bigIcon = brandingHelper.GetImage(CWA_CoreBrandingIcon, 128, 128);
                        Icon smallIcon = brandingHelper.GetImage(CWA_CoreBrandingIcon, 16, 16);

                        // Icons are sent only when both sizes were obtained, so the window never
                        // ends up with one branded icon and one default icon.
                        if (bigIcon != null && smallIcon != null)
                        {
                            SendMessage(DialogObj.Handle, BrandingHelperUI.WM_SETICON, BrandingHelperUI.ICON_BIG, bigIcon.Handle);
                            SendMessage(DialogObj.Handle, BrandingHelperUI.WM_SETICON, BrandingHelperUI.ICON_SMALL, smallIcon.Handle);
                        }

                        if (bUpdatePinProerty)
                        {
                            // The process name is used as the AppUserModelID passed to the native
                            // pin routine.
                            brandingHelper.UpdatePinProperty(DialogObj.Handle, Process.GetCurrentProcess().ProcessName);
                        }
                    }
                }
            }
            catch (Exception) {}
        }
 
	 /// <summary>
	 /// Read-through to BrandingHelper; nothing is cached here.
	 /// </summary>
	 public static string BrandName
        {
            get
            {
                return BrandingHelper.BrandingHelper.BrandName;
            }
        }
	 
        public static void ApplyBranding(System.Windows.Window WindowObj, bool bUpdateText = true, bool bUpdatePinProerty = false)
        {

            try
            {
                if (WindowObj != null)
                {
                    BrandingHelperUI brandingHelper = BrandingHelperUI.GetBrandingHelperUI();
                    if (brandingHelper.Init())
                    {
                        if (bUpdateText)
                        {
                            WindowObj.Title = BrandingHelperUI.BrandName;
                        }

                        // The WPF overload asks for a 32x32 small icon, not 16x16. A null icon
                        // makes the Handle access below throw, the outer catch absorbs it, and the
                        // pin update is skipped.
                        Icon smallIcon = brandingHelper.GetImage(CWA_CoreBrandingIcon, 32, 32);
                        Icon bigIcon = brandingHelper.GetImage(CWA_CoreBrandingIcon, 128, 128);
                        
                        System.Windows.Interop.WindowInteropHelper InteropHelper = new System.Windows.Interop.WindowInteropHelper(WindowObj);
                        // EnsureHandle creates the HWND if the window has not been shown yet, so
                        // branding can be applied before Show.
                        IntPtr pWind =  InteropHelper.EnsureHandle();

                        if (pWind != IntPtr.Zero)
                        {
                            SendMessage(pWind, BrandingHelperUI.WM_SETICON, BrandingHelperUI.ICON_SMALL, smallIcon.Handle);
                            SendMessage(pWind, BrandingHelperUI.WM_SETICON, BrandingHelperUI.ICON_BIG, bigIcon.Handle);

                            if (bUpdatePinProerty)
                            {
                                brandingHelper.UpdatePinProperty(pWind, Process.GetCurrentProcess().ProcessName);
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
        }

    }
}
