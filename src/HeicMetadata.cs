/*
 * Sets a star rating inside an image file's metadata in place, using Windows Imaging Component COM
 * interfaces declared here by hand. Both public methods follow one chain: create the imaging
 * factory, open a decoder on the file for read and write, take frame 0, build a fast metadata
 * encoder from that frame, get its query writer, write a two-byte unsigned value at a fixed
 * metadata path, then commit. SetRating clamps its input and reports only success or failure.
 * TestFastMetadataEncoder writes a fixed value and returns a text report of how far the chain got.
 * Each method releases every COM object it obtained in its finally block, last acquired first.
 */
using System;
using System.Runtime.InteropServices;

namespace WindowsPhotoGalery
{
    public static partial class HeicMetadata
    {
        /// <summary>
        /// Identifiers passed to CoCreateInstance to obtain the factory. The interface ID equals
        /// the Guid attribute on IWICImagingFactory, so the returned pointer can be cast to that
        /// interface.
        /// </summary>
        static readonly Guid CLSID_WICImagingFactory =
            new Guid("CACAF262-9370-4615-A13B-9F5539DA4C0A");

        static readonly Guid IID_IWICImagingFactory =
            new Guid("EC5EC8A9-C395-4314-9C77-54D7A935FF70");

        /// <summary>
        /// Combined for CreateDecoderFromFilename. Write access is requested because the fast
        /// metadata encoder commits its changes back into the opened file.
        /// </summary>
        const uint GENERIC_READ = 0x80000000;
        const uint GENERIC_WRITE = 0x40000000;

        /// <summary>
        /// Zero asks the decoder to read metadata only when it is queried, rather than caching it
        /// all up front.
        /// </summary>
        const uint WICDecodeMetadataCacheOnDemand = 0x0;

        /// <summary>
        /// Variant type tag for a two-byte unsigned integer, which tells the receiver to read the
        /// value in the uiVal slot of PROPVARIANT.
        /// </summary>
        const ushort VT_UI2 = 18;

        /// <summary>
        /// These ComImport interfaces are called by vtable slot, not by name, so each method must
        /// stay in native order. Unused methods are kept, with IntPtr parameters, only to hold
        /// their slots; removing or reordering any of them would send later calls to the wrong
        /// native function.
        /// </summary>
        [ComImport]
        [Guid("EC5EC8A9-C395-4314-9C77-54D7A935FF70")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IWICImagingFactory
        {
            /// <summary>
            /// Declared with a void return, so a failing HRESULT surfaces as a COMException rather
            /// than as a null decoder. The null checks in the callers are a second guard.
            /// </summary>
            void CreateDecoderFromFilename(
                [MarshalAs(UnmanagedType.LPWStr)] string wzFilename,
                IntPtr pguidVendor,
                uint dwDesiredAccess,
                uint metadataOptions,
                [MarshalAs(UnmanagedType.Interface)]
                out IWICBitmapDecoder ppIDecoder);

            void CreateDecoderFromStream(IntPtr pIStream, IntPtr pguidVendor, uint metadataOptions, out IntPtr ppIDecoder);
            void CreateDecoderFromFileHandle(IntPtr hFile, IntPtr pguidVendor, uint metadataOptions, out IntPtr ppIDecoder);
            void CreateComponentInfo(ref Guid clsidComponent, out IntPtr ppIInfo);
            void CreateDecoder(ref Guid guidContainerFormat, IntPtr pguidVendor, out IntPtr ppIDecoder);
            void CreateEncoder(ref Guid guidContainerFormat, IntPtr pguidVendor, out IntPtr ppIEncoder);
            void CreatePalette(out IntPtr ppIPalette);
            void CreateFormatConverter(out IntPtr ppIFormatConverter);
            void CreateBitmapScaler(out IntPtr ppIBitmapScaler);
            void CreateBitmapClipper(out IntPtr ppIBitmapClipper);
            void CreateBitmapFlipRotator(out IntPtr ppIBitmapFlipRotator);
            void CreateStream(out IntPtr ppIWICStream);
            void CreateColorContext(out IntPtr ppIWICColorContext);
            void CreateColorTransformer(out IntPtr ppIWICColorTransform);
            void CreateBitmap(uint uiWidth, uint uiHeight, ref Guid pixelFormat, uint option, out IntPtr ppIBitmap);

            void CreateBitmapFromSource(IntPtr pIBitmapSource, uint option, out IntPtr ppIBitmap);
            void CreateBitmapFromSourceRect(IntPtr pIBitmapSource, uint x, uint y, uint width, uint height, out IntPtr ppIBitmap);
            void CreateBitmapFromMemory(uint uiWidth, uint uiHeight, ref Guid pixelFormat, uint cbStride, uint cbBufferSize, IntPtr pbBuffer, out IntPtr ppIBitmap);
            void CreateBitmapFromHBITMAP(IntPtr hBitmap, IntPtr hPalette, uint options, out IntPtr ppIBitmap);
            void CreateBitmapFromHICON(IntPtr hIcon, out IntPtr ppIBitmap);
            void CreateComponentEnumerator(uint componentTypes, uint options, out IntPtr ppIEnumUnknown);

            /// <summary>
            /// The two fast-encoder factories sit last in the vtable, after all the placeholder
            /// slots above.
            /// </summary>
            void CreateFastMetadataEncoderFromDecoder(
                [MarshalAs(UnmanagedType.Interface)] IWICBitmapDecoder pIDecoder,
                [MarshalAs(UnmanagedType.Interface)] out IWICFastMetadataEncoder ppIFastEncoder);

            void CreateFastMetadataEncoderFromFrameDecode(
                [MarshalAs(UnmanagedType.Interface)] IWICBitmapFrameDecode pIFrameDecoder,
                [MarshalAs(UnmanagedType.Interface)] out IWICFastMetadataEncoder ppIFastEncoder);
        }

        [ComImport]
        [Guid("9EDDE9E7-8DEE-47EA-99DF-E6FAF2ED44BF")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IWICBitmapDecoder
        {
            /// <summary>
            /// The slots before GetFrameCount are declared only so that GetFrameCount and GetFrame
            /// land at their native positions.
            /// </summary>
            void QueryCapability(IntPtr pIStream, out uint pdwCapability);

            void Initialize(IntPtr pIStream, uint cacheOptions);

            void GetContainerFormat(out Guid pguidContainerFormat);

            void GetDecoderInfo(out IntPtr ppIDecoderInfo);

            void CopyPalette(IntPtr pIPalette);

            void GetMetadataQueryReader(out IntPtr ppIMetadataQueryReader);

            void GetPreview(out IntPtr ppIBitmapSource);

            void GetColorContexts(uint cCount, IntPtr ppIColorContexts, out uint pcActualCount);

            void GetThumbnail(out IntPtr ppIThumbnail);

            void GetFrameCount(out uint pCount);

            /// <summary>
            /// Both public methods ask only for index 0.
            /// </summary>
            void GetFrame(
                uint index,
                [MarshalAs(UnmanagedType.Interface)] out IWICBitmapFrameDecode ppIBitmapFrame);
        }

        /// <summary>
        /// Only handed from GetFrame to CreateFastMetadataEncoderFromFrameDecode, so no method is
        /// declared.
        /// </summary>
        [ComImport]
        [Guid("3B16811B-6A43-4EC9-A813-3D930C13B940")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IWICBitmapFrameDecode
        {
        }

        [ComImport]
        [Guid("B84E2C09-78C9-4AC4-8BD3-524AE1663A2F")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IWICFastMetadataEncoder
        {
            /// <summary>
            /// Writes the pending metadata changes into the file opened by the decoder. Nothing
            /// reaches the file before this call.
            /// </summary>
            void Commit();

            void GetMetadataQueryWriter(
                [MarshalAs(UnmanagedType.Interface)]
                out IWICMetadataQueryWriter ppIMetadataQueryWriter);
        }

        [ComImport]
        [Guid("A721791A-0DEF-4D06-BD91-2118BF1DB10B")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IWICMetadataQueryWriter
        {
            /// <summary>
            /// These first four methods are the inherited query-reader slots. They are declared so
            /// that SetMetadataByName and RemoveMetadataByName fall on the right vtable entries.
            /// </summary>
            void GetContainerFormat(out Guid pguidContainerFormat);

            void GetLocation(
                uint cchMaxLength,
                IntPtr wzNamespace,
                out uint pcchActualLength);

            void GetMetadataByName(
                [MarshalAs(UnmanagedType.LPWStr)] string wzName,
                IntPtr pvarValue);

            void GetEnumerator(out IntPtr ppIEnumString);

            /// <summary>
            /// pvarValue is a raw pointer to an unmanaged PROPVARIANT, which the caller allocates,
            /// fills and frees.
            /// </summary>
            void SetMetadataByName(
                [MarshalAs(UnmanagedType.LPWStr)] string wzName,
                IntPtr pvarValue);

            void RemoveMetadataByName(
                [MarshalAs(UnmanagedType.LPWStr)] string wzName);
        }

        /// <summary>
        /// Only the fields the code writes are declared: vt at offset 0, and the value at offset 8,
        /// after the type tag and the three reserved two-byte words of the native header.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        struct PROPVARIANT
        {
            [FieldOffset(0)]
            public ushort vt;

            [FieldOffset(8)]
            public ushort uiVal;
        }

        /// <summary>
        /// Declared through DllImport, so the HRESULT is returned as an int instead of being
        /// thrown. Negative values mean failure.
        /// </summary>
        [DllImport("ole32.dll")]
        static extern int CoCreateInstance(
            ref Guid rclsid,
            IntPtr pUnkOuter,
            uint dwClsContext,
            ref Guid riid,
            [MarshalAs(UnmanagedType.Interface)]
            out IWICImagingFactory ppv);

        /// <summary>
        /// Returns true only when every step through Commit succeeds. A null or empty file name
        /// returns false before any COM work, and out-of-range ratings are clamped, so 0 becomes 1
        /// and 9 becomes 5.
        /// </summary>
        public static bool SetRating(string fileName, int rating)
        {
            if (string.IsNullOrEmpty(fileName))
                return false;

            if (rating < 1)
                rating = 1;

            if (rating > 5)
                rating = 5;

            // Every COM reference starts as null, so the finally block can tell which ones were
            // obtained when a step fails partway.
            IWICImagingFactory factory = null;
            IWICBitmapDecoder decoder = null;
            IWICBitmapFrameDecode frame = null;
            IWICFastMetadataEncoder encoder = null;
            IWICMetadataQueryWriter qw = null;
            // Declared outside the try, so the finally block frees the block even when
            // SetMetadataByName throws.
            IntPtr varPtr = IntPtr.Zero;

            try
            {
                Guid clsid = CLSID_WICImagingFactory;
                Guid iid = IID_IWICImagingFactory;

                // A context value of 1 requests the in-process server.
                int hr = CoCreateInstance(
                    ref clsid,
                    IntPtr.Zero,
                    1,
                    ref iid,
                    out factory);

                if (hr < 0 || factory == null)
                    return false;

                factory.CreateDecoderFromFilename(
                    fileName,
                    IntPtr.Zero,
                    GENERIC_READ | GENERIC_WRITE,
                    WICDecodeMetadataCacheOnDemand,
                    out decoder);

                if (decoder == null)
                    return false;

                uint frameCount;
                decoder.GetFrameCount(out frameCount);

                // A file with no frames has nothing to attach metadata to, so the method stops
                // with false.
                if (frameCount == 0)
                    return false;

                decoder.GetFrame(0, out frame);

                if (frame == null)
                    return false;

                // The fast encoder edits metadata in place, which needs the write access requested
                // when the decoder was opened.
                factory.CreateFastMetadataEncoderFromFrameDecode(
                    frame,
                    out encoder);

                if (encoder == null)
                    return false;

                encoder.GetMetadataQueryWriter(out qw);

                if (qw == null)
                    return false;

                // The rating is copied into a CoTaskMem block because SetMetadataByName takes a
                // pointer to a native PROPVARIANT, not a managed struct.
                PROPVARIANT pv = new PROPVARIANT();
                pv.vt = VT_UI2;
                pv.uiVal = (ushort)rating;

                varPtr = Marshal.AllocCoTaskMem(
                    Marshal.SizeOf(typeof(PROPVARIANT)));

                // The false argument skips cleanup of an old structure, since the freshly
                // allocated block holds none.
                Marshal.StructureToPtr(pv, varPtr, false);

                // Writes the clamped rating, for example 4, as a VT_UI2 value at this IFD path.
                qw.SetMetadataByName(
                    "/ifd/{ushort=18246}",
                    varPtr);

                PROPVARIANT pv2 = new PROPVARIANT();
                pv2.vt = VT_UI2;
                pv2.uiVal = 50;

                IntPtr varPtr2 =
                    Marshal.AllocCoTaskMem(
                        Marshal.SizeOf(typeof(PROPVARIANT)));

                // The inner finally frees varPtr2 even when the second write or Commit throws. The
                // exception still reaches the outer catch and becomes false.
                try
                {
                    Marshal.StructureToPtr(
                        pv2,
                        varPtr2,
                        false);

                    qw.SetMetadataByName(
                        "/ifd/{ushort=18246}",
                        varPtr);

                    // Commit comes after all writes, so they are flushed to the file together.
                    encoder.Commit();
                }
                finally
                {
                    Marshal.FreeCoTaskMem(varPtr2);
                }

                return true;
            }
            catch
            {
                // Any exception, including a COMException from a failing WIC call, becomes false,
                // so the caller gets no error detail.
                return false;
            }
            finally
            {
                // Frees the rating block whether the method succeeded, returned early or threw.
                if (varPtr != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(varPtr);
                    varPtr = IntPtr.Zero;
                }

                // Releases run in reverse order of acquisition, from the query writer back to the
                // factory. The IsComObject check comes first because ReleaseComObject throws for
                // objects that are not COM wrappers.
                if (qw != null &&
                    Marshal.IsComObject(qw))
                {
                    Marshal.ReleaseComObject(qw);
                }

                if (encoder != null &&
                    Marshal.IsComObject(encoder))
                {
                    Marshal.ReleaseComObject(encoder);
                }

                if (frame != null &&
                    Marshal.IsComObject(frame))
                {
                    Marshal.ReleaseComObject(frame);
                }

                if (decoder != null &&
                    Marshal.IsComObject(decoder))
                {
                    Marshal.ReleaseComObject(decoder);
                }

                if (factory != null &&
                    Marshal.IsComObject(factory))
                {
                    Marshal.ReleaseComObject(factory);
                }
            }
        }

        /// <summary>
        /// Runs the same chain as SetRating, but with a fixed value of 2 and no clamping, and
        /// returns a multi-line status text instead of a bool. When the chain succeeds, the file is
        /// really modified. Early failures return a short message naming only the stage that
        /// failed.
        /// </summary>
        public static string TestFastMetadataEncoder(string fileName)
        {
            IWICImagingFactory factory = null;
            IWICBitmapDecoder decoder = null;
            IWICBitmapFrameDecode frame = null;
            IWICFastMetadataEncoder encoder = null;
            IWICMetadataQueryWriter qw = null;

            try
            {
                Guid clsid = CLSID_WICImagingFactory;
                Guid iid = IID_IWICImagingFactory;

                /* CLSCTX_INPROC_SERVER */
                int hr = CoCreateInstance(
                    ref clsid,
                    IntPtr.Zero,
                    1,
                    ref iid,
                    out factory);

                // The HRESULT is shown as eight hex digits of its two's-complement bits; for
                // example, an hr of -1 is reported as 0xFFFFFFFF.
                if (hr < 0 || factory == null)
                    return "WIC factory ERROR: 0x" + hr.ToString("X8");

                factory.CreateDecoderFromFilename(
                    fileName,
                    IntPtr.Zero,
                    GENERIC_READ | GENERIC_WRITE,
                    WICDecodeMetadataCacheOnDemand,
                    out decoder);

                if (decoder == null)
                    return "HEIC decoder NULL";

                uint frameCount;
                decoder.GetFrameCount(out frameCount);

                if (frameCount == 0)
                    return "HEIC decoder OK\r\nFrames: 0";

                decoder.GetFrame(0, out frame);

                if (frame == null)
                    return
                        "HEIC decoder OK\r\n" +
                        "Frames: " + frameCount + "\r\n" +
                        "Frame 0 NULL";

                factory.CreateFastMetadataEncoderFromFrameDecode(
                    frame,
                    out encoder);

                if (encoder == null)
                    return
                        "WIC factory OK\r\n" +
                        "HEIC decoder OK\r\n" +
                        "Frames: " + frameCount + "\r\n" +
                        "Frame 0 OK\r\n" +
                        "FastMetadataEncoder NULL";

                encoder.GetMetadataQueryWriter(out qw);

                if (qw == null)
                    return "MetadataQueryWriter NULL";

                PROPVARIANT pv = new PROPVARIANT();
                pv.vt = VT_UI2;
                pv.uiVal = 2;

                IntPtr varPtr =
                    Marshal.AllocCoTaskMem(
                        Marshal.SizeOf(typeof(PROPVARIANT)));

                // The inner finally frees the value block even when the write or Commit throws,
                // before the outer catch builds its report.
                try
                {
                    Marshal.StructureToPtr(pv, varPtr, false);

                    qw.SetMetadataByName(
                        "/ifd/{ushort=18246}",
                        varPtr);

                    encoder.Commit();
                }
                finally
                {
                    Marshal.FreeCoTaskMem(varPtr);
                }

                return
                    "WIC factory OK\r\n" +
                    "HEIC decoder OK\r\n" +
                    "Frames: " + frameCount + "\r\n" +
                    "Frame 0 OK\r\n" +
                    "FastMetadataEncoder OK\r\n" +
                    "MetadataQueryWriter OK\r\n" +
                    "Rating 2 WRITE + COMMIT OK";
            }
            catch (COMException ex)
            {
                // ErrorCode holds the failing HRESULT from a WIC call, formatted the same way as
                // the factory error above.
                return
                    "COM ERROR: 0x" +
                    ex.ErrorCode.ToString("X8") +
                    "\r\n\r\n" +
                    ex.Message;
            }
            catch (Exception ex)
            {
                // Any other exception is reported by its type name and message, with no code.
                return
                    ex.GetType().Name +
                    "\r\n\r\n" +
                    ex.Message;
            }
            finally
            {
                /* The WIC factory holds files locked */
                /* until all COM objects are released. */
                if (qw != null &&
                    Marshal.IsComObject(qw))
                {
                    // Same reverse-order release as in SetRating.
                    Marshal.ReleaseComObject(qw);
                }

                if (encoder != null &&
                    Marshal.IsComObject(encoder))
                {
                    Marshal.ReleaseComObject(encoder);
                }

                if (frame != null &&
                    Marshal.IsComObject(frame))
                {
                    Marshal.ReleaseComObject(frame);
                }

                if (decoder != null &&
                    Marshal.IsComObject(decoder))
                {
                    Marshal.ReleaseComObject(decoder);
                }

                if (factory != null &&
                    Marshal.IsComObject(factory))
                {
                    Marshal.ReleaseComObject(factory);
                }
            }
        }
    }
}
