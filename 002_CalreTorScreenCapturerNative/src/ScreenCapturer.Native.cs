/*
 * Wraps a native COM object from ComDll.dll to take screenshots, read physical key states and show
 * a message box. The Capturer constructor registers the DLL under the CLSID of NativeClass and
 * creates one instance reached through INativeClass, which every public method then uses. Each
 * capture asks the native side for a pointer and a byte count, copies those bytes into managed
 * memory, then calls CleanUp. CaptureScreen also turns the 24bpp data into a 480x800
 * WriteableBitmap.
 */
using Microsoft.Phone.InteropServices;
using System;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using Marshal = Microsoft.Phone.InteropServices.Marshal;

namespace CalreTor.ScreenCapturer.Native
{
    /// <summary>
    /// 表示物理按键所对应的虚拟键，具体请见http://msdn.microsoft.com/zh-cn/library/ms645540(v=vs.85).aspx。
    /// </summary>
    public enum PhysicalKeys
    {
        /// <summary>
        /// Values are passed unchanged to the native GetKeyState, so they must match the codes it
        /// expects.
        /// </summary>
        BackKey = 0x1B,
        Focus = 0x83,
        FocusDown = 0x82,
        Home = 0x5B,
        Lock = 0x81,
        Search = 0x7C,
        VolumeDown = 0x76,
        VolumeUp = 0x75,
    }

    /// <summary>
    /// 表示Capturer.MessageBox()返回结果。
    /// </summary>
    public enum NativeMessageBoxResult
    {
        OK = 1,
        CANCEL = 2,
        ABORT = 3,
        RETRY = 4,
        IGNORE = 5,
        YES = 6,
        NO = 7,
    }

    /// <summary>
    /// 表示Capturer.MessageBox()要显示的按钮组合。
    /// </summary>
    public enum NativeMessageBoxButton
    {
        /// <summary>
        /// Members take implicit values 0 through 5 in declaration order, so reordering them
        /// changes what the native MessageBox receives.
        /// </summary>
        OK,
        OKCANCEL,
        ABORTRETRYIGNORE,
        YESNOCANCEL,
        YESNO,
        RETRYCANCEL,
    }

    /// <summary>
    /// 方便使用的截屏器和按键抓取器。
    /// </summary>
    public class Capturer
    {
        /// <summary>
        /// Set once by the constructor and shared by every method of the class.
        /// </summary>
        INativeClass instance;

        public Capturer()
        {
            // The GUID must match the Guid attribute on NativeClass, so that the new NativeClass
            // below activates the class just registered; any nonzero result stops construction.
            uint result = ComBridge.RegisterComDll("ComDll.dll", new Guid("79B71282-BFD2-4EF6-970D-1E53A9B2524B"));
            if (result != 0)
            {
                throw new Exception("Register COM dll failed.");
            }

            instance = (INativeClass)new NativeClass();
        }

        /// <summary>
        /// 立刻截取手机屏幕。
        /// </summary>
        public BitmapSource CaptureScreen()
        {
            int size = 0;
            IntPtr ptr = IntPtr.Zero;
            // size receives the byte count and ptr the start of the native pixel data.
            instance.CaptureScreen(ref size, out ptr);

            byte[] pixels = new byte[size];
            Marshal.Copy(ptr, pixels, 0, size);
            // Runs only after the copy, because the copy reads from ptr.
            instance.CleanUp();

            WriteableBitmap bitmap = new WriteableBitmap(480, 800);
            // 384000 is 480 times 800; each pixel consumes three bytes, so 1,152,000 bytes of the
            // buffer are read in order.
            for (int i = 0, j = 0; i < 384000; i++)
            {
                // Starts fully opaque; the first byte fills bits 0-7, the second bits 8-15 and the
                // third bits 16-23, so bytes 10, 20, 30 give 0xFF1E140A.
                int color = unchecked((int)0xFF000000);
                color |= pixels[j++];
                color |= pixels[j++] << 8;
                color |= pixels[j++] << 16;
                bitmap.Pixels[i] = color;
            }

            return bitmap;
        }

        /// <summary>
        /// 立刻截取手机屏幕，并用24bpp格式返回图像数据。
        /// </summary>
        public byte[] CaptureScreenBuffer()
        {
            int size = 0;
            IntPtr ptr = IntPtr.Zero;
            instance.CaptureScreen(ref size, out ptr);

            byte[] pixels = new byte[size];
            Marshal.Copy(ptr, pixels, 0, size);
            instance.CleanUp();

            return pixels;
        }

        /// <summary>
        /// 立刻截取手机屏幕，并用24bpp格式返回图像数据。
        /// </summary>
        /// <param name="buffer">如果不为null，表示存储返回结果的数组，存在因buffer长度不足而无法存储返回结果所有数据的可能。
        /// 如果为null，则直接返回从非托管内存复制的数据副本。</param>
        /// <returns>返回图像数据。如果buffer==null，该方法将直接返回包含图像数据的新数组。否则返回buffer。
        /// </returns>
        public byte[] CaptureScreenBuffer(byte[] buffer)
        {
            int size = 0;
            IntPtr ptr = IntPtr.Zero;
            instance.CaptureScreen(ref size, out ptr);

            if (null == buffer)
            {
                buffer = new byte[size];
            }

            // Copies at most buffer.Length bytes: a 1000-byte buffer gets only the first 1000
            // bytes of the capture, and a longer buffer keeps its old contents past size.
            Marshal.Copy(ptr, buffer, 0, Math.Min(size, buffer.Length));
            instance.CleanUp();
            return buffer;
        }

        /// <summary>
        /// 获取指定物理按键是否被按下。调用该方法时按键只能通过线程等待中断，意味着用户无法长按按键。
        /// </summary>
        /// <param name="key">指定要查询的按键</param>
        /// <returns>如果按键被按下，返回true; 否则返回false。</returns>
        public bool IsKeyDown(PhysicalKeys key)
        {
            // Any nonzero native state counts as pressed.
            return instance.GetKeyState(key) != 0;
        }

        /// <summary>
        /// 作为原生unmanaged MessageBox的替代，本方法Dispatcher不可用或不加载时仍可以使程序正常运行。
        /// </summary>
        /// <param name="message">信息主体。</param>
        /// <param name="caption">标题。</param>
        /// <param name="button">按钮组合。</param>
        public NativeMessageBoxResult MessageBox(string message, string caption, NativeMessageBoxButton button)
        {
            return instance.MessageBox(message, caption, button);
        }
    }

    /// <summary>
    /// A COM interface is matched to the native one by method position, so the order of these
    /// methods must not change.
    /// </summary>
    [System.Runtime.InteropServices.ComImport, System.Runtime.InteropServices.Guid("0F2BEE1F-E40B-44F1-8007-8777430FFAA9"), System.Runtime.InteropServices.InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INativeClass
    {
        void CaptureScreen(ref int pSize, out IntPtr pBits);
        void CleanUp();
        int GetKeyState(PhysicalKeys key);
        NativeMessageBoxResult MessageBox(string message, string caption, NativeMessageBoxButton button);
    }

    /// <summary>
    /// The native COM class in ComDll.dll, created by the CLSID that Capturer registers.
    /// </summary>
    [System.Runtime.InteropServices.ComImport, System.Runtime.InteropServices.Guid("79B71282-BFD2-4EF6-970D-1E53A9B2524B")]
    public class NativeClass
    {
    }
}
