/*
 * Turns a WinUI window into a borderless window with a chosen backdrop, rounded corners, and its
 * own resize and drag areas. Apply picks a host backdrop, a clear acrylic backdrop or none, based
 * on the settings and system state. On its first call only, Apply subclasses the window, strips
 * the standard caption and hooks size and activation events so the corners are redone. All state
 * is static, so only the first window passed to Apply is subclassed. The native backdrop handle
 * from HostBackdrop is resized in Corners and destroyed when the window closes.
 */
using System.Runtime.InteropServices;
using ChatAIBox.Core;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using WindowsUI=Windows.UI;
using ViewManagement=Windows.UI.ViewManagement;
namespace ChatAIBox;
public static class NativeWindowAppearance
{
    /// <summary>
    /// attached guards the one-time setup, nativeBackdrop is 0 when no native backdrop exists, and
    /// hostVisible tells Corners and the activation handler whether the host backdrop is in use.
    /// </summary>
    static bool attached;static Window? target;static nint nativeBackdrop;static bool hostVisible;
    [DllImport("backdrop.dll",CallingConvention=CallingConvention.Cdecl)]static extern nint CreateBackdrop(nint hwnd);
    [DllImport("backdrop.dll",CallingConvention=CallingConvention.Cdecl)]static extern void ResizeBackdrop(nint backdrop,float width,float height,float radius,int visible);
    [DllImport("backdrop.dll",CallingConvention=CallingConvention.Cdecl)]static extern void DestroyBackdrop(nint backdrop);
    [DllImport("user32.dll")]static extern bool SetWindowCompositionAttribute(nint hwnd,ref CompositionData data);
    [DllImport("comctl32.dll")]static extern bool SetWindowSubclass(nint hwnd,SubclassCallback callback,nuint id,nuint data);
    [DllImport("comctl32.dll")]static extern bool RemoveWindowSubclass(nint hwnd,SubclassCallback callback,nuint id);
    [DllImport("comctl32.dll")]static extern nint DefSubclassProc(nint hwnd,uint message,nint wParam,nint lParam);
    [DllImport("user32.dll",EntryPoint="GetWindowLongPtrW")]static extern nint GetWindowLongPtr(nint hwnd,int index);
    [DllImport("user32.dll",EntryPoint="SetWindowLongPtrW")]static extern nint SetWindowLongPtr(nint hwnd,int index,nint value);
    [DllImport("user32.dll")]static extern bool SetWindowPos(nint hwnd,nint after,int x,int y,int width,int height,uint flags);
    [DllImport("user32.dll")]static extern bool IsZoomed(nint hwnd);
    [DllImport("user32.dll")]static extern nint MonitorFromWindow(nint hwnd,uint flags);
    [DllImport("user32.dll",CharSet=CharSet.Unicode)]static extern bool GetMonitorInfo(nint monitor,ref MonitorInfo info);
    [DllImport("user32.dll")]static extern bool GetWindowRect(nint hwnd,out Rect rect);
    [DllImport("user32.dll")]static extern uint GetDpiForWindow(nint hwnd);
    [DllImport("gdi32.dll")]static extern nint CreateRoundRectRgn(int left,int top,int right,int bottom,int width,int height);
    [DllImport("user32.dll")]static extern int SetWindowRgn(nint hwnd,nint region,bool redraw);
    [DllImport("gdi32.dll")]static extern bool DeleteObject(nint value);
    [DllImport("dwmapi.dll")]static extern int DwmSetWindowAttribute(nint hwnd,int attribute,ref int value,int size);
    public static bool Apply(Window window,Settings settings,bool dark,FrameworkElement host)
    {
        target=window;
        // Effects are reduced for the opaque setting, for high contrast, or for the system setting
        // when Windows has transparency effects turned off.
        bool reduced=settings.WindowBackdrop=="opaque"||new ViewManagement.AccessibilitySettings().HighContrast||
            settings.WindowBackdrop=="system"&&!new ViewManagement.UISettings().AdvancedEffectsEnabled;
        // The host backdrop is tried only on builds below 22000, and only counts if HostBackdrop
        // succeeds. Short-circuiting means HostBackdrop is not called at all when effects are
        // reduced or the build is newer.
        var hostBackdrop=!reduced&&Environment.OSVersion.Version.Build<22000&&HostBackdrop(window,host);
        var native=hostBackdrop||(!reduced&&DesktopAcrylicController.IsSupported());
        hostVisible=hostBackdrop;
        // HostBackdrop runs a second time after the transparent SystemBackdrop is installed, so
        // the accent policy is applied to the window in its new state.
        if(hostBackdrop){if(window.SystemBackdrop is not TransparentHostBackdrop)window.SystemBackdrop=new TransparentHostBackdrop();HostBackdrop(window,host);}
        else if(native)
        {
            var keepActive=settings.WindowBackdrop=="acrylic";
            // The existing acrylic backdrop is reused unless its KeepActive differs, so repeated
            // Apply calls do not rebuild the controller.
            if(window.SystemBackdrop is not ClearDesktopAcrylicBackdrop{KeepActive:var current}||current!=keepActive)
                window.SystemBackdrop=new ClearDesktopAcrylicBackdrop(keepActive);
        }
        else window.SystemBackdrop=null;
        // Button glyphs are light on dark themes and dark otherwise. Both button backgrounds have
        // alpha 0, so they are fully transparent.
        var foreground=dark?WindowsUI.Color.FromArgb(255,238,232,224):WindowsUI.Color.FromArgb(255,37,42,48);
        window.AppWindow.TitleBar.ButtonForegroundColor=foreground;window.AppWindow.TitleBar.ButtonBackgroundColor=WindowsUI.Color.FromArgb(0,0,0,0);
        window.AppWindow.TitleBar.ButtonInactiveBackgroundColor=WindowsUI.Color.FromArgb(0,0,0,0);
        if(!attached)
        {
            // Subclass id 1 is what WindowMessage receives as id and later passes to
            // RemoveWindowSubclass.
            attached=true;var hwnd=WinRT.Interop.WindowNative.GetWindowHandle(window);SetWindowSubclass(hwnd,callback,1,0);
            // For GWL_STYLE (-16), WS_CAPTION (0x00C00000) is cleared and WS_SYSMENU,
            // WS_THICKFRAME, WS_MINIMIZEBOX and WS_MAXIMIZEBOX (0x000F0000) are set, which keeps
            // the resize and minimize/maximize styles without a caption.
            var style=GetWindowLongPtr(hwnd,-16).ToInt64();SetWindowLongPtr(hwnd,-16,new(style&~0x00C00000L|0x000F0000L));
            // For GWL_EXSTYLE (-20), WS_EX_DLGMODALFRAME, WS_EX_CLIENTEDGE and WS_EX_STATICEDGE
            // are cleared.
            var extended=GetWindowLongPtr(hwnd,-20).ToInt64();SetWindowLongPtr(hwnd,-20,new(extended&~0x00020201L));
            // 0x0037 is SWP_NOSIZE, SWP_NOMOVE, SWP_NOZORDER, SWP_NOACTIVATE and SWP_FRAMECHANGED,
            // so the frame is recalculated for the new styles without moving or activating the
            // window.
            SetWindowPos(hwnd,0,0,0,0,0,0x0037);
            window.AppWindow.Changed+=(_,e)=>{if(e.DidSizeChange||e.DidPresenterChange)Corners(window);};
            window.Activated+=(_,_)=>{if(hostVisible){HostBackdrop(window,host);Corners(window);}};
        }
        Corners(window);
        // True means a see-through backdrop (host or acrylic) is active. False means
        // SystemBackdrop was set to null.
        return native;
    }
    /// <summary>
    /// Returns false if the native backdrop cannot be created or if anything throws. The native
    /// handle is created only once, until the window closes.
    /// </summary>
    static bool HostBackdrop(Window window,FrameworkElement host)
    {
        try
        {
            var hwnd=WinRT.Interop.WindowNative.GetWindowHandle(window);
            if(nativeBackdrop==0)
            {
                nativeBackdrop=CreateBackdrop(hwnd);
                if(nativeBackdrop==0)return false;
                // Zeroing the handle on close lets a later call create a new one.
                window.Closed+=(_,_)=>{if(nativeBackdrop!=0){DestroyBackdrop(nativeBackdrop);nativeBackdrop=0;}};
            }
            var policy=new AccentPolicy{State=5};
            // The composition call takes a pointer, so the struct is copied into unmanaged memory,
            // which is freed whether the call succeeds or not.
            var policyPointer=Marshal.AllocHGlobal(Marshal.SizeOf<AccentPolicy>());
            try
            {
                Marshal.StructureToPtr(policy,policyPointer,false);
                var data=new CompositionData{Attribute=19,Data=policyPointer,Size=(nuint)Marshal.SizeOf<AccentPolicy>()};
                return SetWindowCompositionAttribute(hwnd,ref data);
            }finally{Marshal.FreeHGlobal(policyPointer);}
        }
        catch{return false;}
    }
    static nint WindowMessage(nint hwnd,uint message,nint wParam,nint lParam,nuint id,nuint data)
    {
        // For WM_NCCALCSIZE with wParam set, returning 0 without default processing makes the
        // client area cover the whole window, which removes the system frame.
        if(message==0x0083&&wParam!=0)
        {
            if(IsZoomed(hwnd))
            {
                var info=new MonitorInfo{Size=Marshal.SizeOf<MonitorInfo>()};
                // lParam points to NCCALCSIZE_PARAMS, and its first RECT is overwritten with the
                // work area of the nearest monitor (flag 2, MONITOR_DEFAULTTONEAREST). A maximized
                // window then fits the work area and does not overhang it.
                if(GetMonitorInfo(MonitorFromWindow(hwnd,2),ref info))Marshal.StructureToPtr(info.Work,lParam,false);
            }
            return 0;
        }
        // WM_NCHITTEST: decides whether the point is a resize edge or the drag strip.
        if(message==0x0084&&GetWindowRect(hwnd,out var windowRect))
        {
            var value=lParam.ToInt64();
            // lParam packs signed 16-bit screen coordinates. Casting to short keeps negative
            // values on monitors to the left of or above the primary one.
            short x=unchecked((short)(value&0xffff)),y=unchecked((short)((value>>16)&0xffff));
            var scale=GetDpiForWindow(hwnd)/96d;
            // For example, at 144 DPI the scale is 1.5 and the border is ceil(10.5) = 11 pixels.
            var border=(int)Math.Ceiling(7*scale);
            if(!IsZoomed(hwnd))
            {
                bool left=x<windowRect.Left+border,right=x>=windowRect.Right-border,top=y<windowRect.Top+border,bottom=y>=windowRect.Bottom-border;
                // 10 to 17 are HTLEFT, HTRIGHT, HTTOP, HTTOPLEFT, HTTOPRIGHT, HTBOTTOM,
                // HTBOTTOMLEFT and HTBOTTOMRIGHT. Corners are tested before plain edges, and 0
                // means the point is not on an edge.
                var edge=top?left?13:right?14:12:bottom?left?16:right?17:15:left?10:right?11:0;
                if(edge!=0)return edge;
            }
            // At 96 DPI the drag strip is the top 44 pixels, except the rightmost 138 pixels,
            // which fall through to default processing.
            if(y<windowRect.Top+(int)Math.Round(44*scale)&&x<windowRect.Right-(int)Math.Round(138*scale))
                return 2; // HTCAPTION; resize edges above remain HTTOP/HTTOPLEFT/HTTOPRIGHT.
        }
        // WM_NCDESTROY removes the subclass before the window goes away, and the message is still
        // passed on.
        if(message==0x0082)RemoveWindowSubclass(hwnd,callback,id);
        return DefSubclassProc(hwnd,message,wParam,lParam);
    }
    static void Corners(Window window)
    {
        var hwnd=WinRT.Interop.WindowNative.GetWindowHandle(window);
        var presenter=window.AppWindow.Presenter as OverlappedPresenter;
        var maximized=presenter?.State==OverlappedPresenterState.Maximized;
        var preference=maximized?1:2;
        // The native backdrop is sized to the outer window rectangle. Its radius is 12 DIPs scaled
        // by DPI, or 0 when maximized, and it is shown only while the host backdrop is in use.
        if(nativeBackdrop!=0&&GetWindowRect(hwnd,out var outer))
            ResizeBackdrop(nativeBackdrop,outer.Right-outer.Left,outer.Bottom-outer.Top,maximized?0:(float)(12*GetDpiForWindow(hwnd)/96d),hostVisible?1:0);
        // On build 22000 and later, DWMWA_WINDOW_CORNER_PREFERENCE (33) is set to round (2), or to
        // do-not-round (1) when maximized. If that succeeds, any earlier clip region is cleared.
        if(Environment.OSVersion.Version.Build>=22000&&DwmSetWindowAttribute(hwnd,33,ref preference,4)==0)
        {SetWindowRgn(hwnd,0,true);return;}
        // Without DWM corners, a maximized window drops its region so it stays square.
        if(maximized){SetWindowRgn(hwnd,0,true);return;}
        if(!GetWindowRect(hwnd,out var rect))return;
        var radius=(int)Math.Round(24*(GetDpiForWindow(hwnd)/96d));
        // The +1 is needed because CreateRoundRectRgn leaves out the right and bottom edges. At 96
        // DPI the corner ellipse is 24 by 24 pixels.
        var region=CreateRoundRectRgn(0,0,rect.Right-rect.Left+1,rect.Bottom-rect.Top+1,radius,radius);
        // Once SetWindowRgn succeeds the system owns the region, so it is deleted only when the
        // call fails.
        if(region!=0&&SetWindowRgn(hwnd,region,true)==0)DeleteObject(region);
    }
    [StructLayout(LayoutKind.Sequential)]struct AccentPolicy{public int State;public uint Flags,Color,Animation;}
    [StructLayout(LayoutKind.Sequential)]struct CompositionData{public int Attribute;public nint Data;public nuint Size;}
    [StructLayout(LayoutKind.Sequential)]struct MonitorInfo{public int Size;public Rect Monitor,Work;public uint Flags;}
    [StructLayout(LayoutKind.Sequential)]struct Rect{public int Left,Top,Right,Bottom;}
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]delegate nint SubclassCallback(nint hwnd,uint message,nint wParam,nint lParam,nuint id,nuint data);
    /// <summary>
    /// Keeping the delegate in a static field stops the garbage collector from freeing the callback
    /// while the native subclass still points at it.
    /// </summary>
    static readonly SubclassCallback callback=WindowMessage;
}
/// <summary>
/// Gives the window a fully transparent composition brush, so whatever lies behind the XAML content
/// shows through.
/// </summary>
sealed class TransparentHostBackdrop:SystemBackdrop
{
    Windows.UI.Composition.Compositor? compositor;Windows.UI.Composition.CompositionColorBrush? brush;
    protected override void OnTargetConnected(ICompositionSupportsSystemBackdrop target,XamlRoot xamlRoot)
    {compositor=new Windows.UI.Composition.Compositor();brush=compositor.CreateColorBrush(Windows.UI.Color.FromArgb(0,0,0,0));target.SystemBackdrop=brush;}
    protected override void OnTargetDisconnected(ICompositionSupportsSystemBackdrop target){target.SystemBackdrop=null;brush=null;compositor=null;}
}
/// <summary>
/// Desktop acrylic with tint and luminosity opacity both set to 0.
/// </summary>
sealed class ClearDesktopAcrylicBackdrop:SystemBackdrop
{
    DesktopAcrylicController? controller;
    public ClearDesktopAcrylicBackdrop(bool keepActive){KeepActive=keepActive;}
    public bool KeepActive{get;}
    protected override void OnTargetConnected(ICompositionSupportsSystemBackdrop target,XamlRoot xamlRoot)
    {
        controller=new(){TintOpacity=0,LuminosityOpacity=0};
        UpdateConfiguration(target,xamlRoot);
        controller.AddSystemBackdropTarget(target);
    }
    protected override void OnDefaultSystemBackdropConfigurationChanged(ICompositionSupportsSystemBackdrop target,XamlRoot xamlRoot)=>
        UpdateConfiguration(target,xamlRoot);
    void UpdateConfiguration(ICompositionSupportsSystemBackdrop target,XamlRoot xamlRoot)
    {
        var configuration=GetDefaultSystemBackdropConfiguration(target,xamlRoot);
        // Forcing IsInputActive keeps the acrylic in its active look when the window loses focus.
        if(KeepActive)configuration.IsInputActive=true;
        controller?.SetSystemBackdropConfiguration(configuration);
    }
    protected override void OnTargetDisconnected(ICompositionSupportsSystemBackdrop target)
    {controller?.RemoveSystemBackdropTarget(target);controller?.Dispose();controller=null;}
}
public static class BitmapTools
{
    public static async Task<ImageAttachment> ChatImageAsync(Windows.Storage.StorageFile file)
    {
        // 20971520 bytes (20 MiB) is passed to FileBytesAsync together with the file.
        return await ChatImageAsync(await NativeActions.FileBytesAsync(file,20971520),file.Name);
    }
    public static Task<ImageAttachment> ChatImageAsync(byte[] bytes,string name)=>Task.Run(()=>
    {
        var (payload,width,height)=Normalize(bytes,1400);
        // The check is on the length of the whole data URL in characters, not on the JPEG byte
        // count.
        var data="data:image/jpeg;base64,"+Convert.ToBase64String(payload);if(data.Length>1_500_000)throw new InvalidDataException("图片压缩后仍过大，请选择较小图片");
        return new ImageAttachment(Guid.NewGuid().ToString(),name,"image/jpeg",data,width,height);
    });
    public static (byte[] Bytes,int Width,int Height) Normalize(byte[] bytes,int edge)
    {
        using var source=SkiaSharp.SKImage.FromEncodedData(bytes)??throw new InvalidDataException("图片格式无效");
        // Images are never enlarged. For example, a 4000×3000 image with edge 1400 gives a scale
        // of 0.35 and comes out 1400×1050.
        double scale=Math.Min(1,(double)edge/Math.Max(source.Width,source.Height));
        int width=Math.Max(1,(int)Math.Round(source.Width*scale)),height=Math.Max(1,(int)Math.Round(source.Height*scale));
        using var surface=SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(width,height));
        // JPEG has no alpha, so transparent areas are filled white first.
        surface.Canvas.Clear(SkiaSharp.SKColors.White);surface.Canvas.DrawImage(source,new SkiaSharp.SKRect(0,0,width,height),new SkiaSharp.SKSamplingOptions(SkiaSharp.SKFilterMode.Linear,SkiaSharp.SKMipmapMode.Linear));
        using var snapshot=surface.Snapshot();
        using var jpeg=snapshot.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg,85);
        return (jpeg.ToArray(),width,height);
    }
    public static Task<byte[]> BlurAsync(byte[] bytes,int radius)=>Task.Run(()=>
    {
        using var source=SkiaSharp.SKImage.FromEncodedData(bytes)??throw new InvalidDataException("背景图片格式无效");
        using var surface=SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(source.Width,source.Height));
        // A radius of 0 or less draws an unblurred copy.
        using var paint=new SkiaSharp.SKPaint();if(radius>0)paint.ImageFilter=SkiaSharp.SKImageFilter.CreateBlur(radius,radius);
        // The output keeps the source size. A transparent clear plus PNG encoding preserves alpha,
        // including the edges softened by the blur.
        surface.Canvas.Clear(SkiaSharp.SKColors.Transparent);surface.Canvas.DrawImage(source,0,0,paint);
        using var snapshot=surface.Snapshot();using var png=snapshot.Encode(SkiaSharp.SKEncodedImageFormat.Png,90);return png.ToArray();
    });
}
