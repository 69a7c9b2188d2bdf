/*
 * Supplies CefSharp off-screen rendering with GDI bitmap info objects. Each one shares the lock
 * object given to the factory, uses four bytes per pixel and reports dirty-rectangle support.
 */
using CefSharp;
using CefSharp.Internals;
using CefSharp.OffScreen;

namespace SOLBETEC.Service.Systems.StationUI
{
    /// <summary>
    /// Custom bitmap factory.
    /// </summary>
    /// <seealso cref="CefSharp.IBitmapFactory" />
    internal sealed class DirtyRectBitmapFactory : IBitmapFactory
    {
        private readonly object _bitmapLock;

        public DirtyRectBitmapFactory(object lockObject)
        {
            _bitmapLock = lockObject;
        }

        /// <summary>
        /// Each call returns a new info object; dpiScale is not used.
        /// </summary>
        CefSharp.Internals.BitmapInfo IBitmapFactory.CreateBitmap(bool isPopup, double dpiScale)
        {
            return new BitmapInfo {IsPopup = isPopup, BitmapLock = _bitmapLock };
        }

        private sealed class BitmapInfo : GdiBitmapInfo
        {
            private bool _createNewBitmap;

            public override bool CreateNewBitmap => _createNewBitmap;

            public BitmapInfo()
            {
                BytesPerPixel = 4;
                DirtyRectSupport = true;
            }

            /// <summary>
            /// Clearing only sets a flag that makes CreateNewBitmap report true; nothing here
            /// resets it.
            /// </summary>
            public override void ClearBitmap()
            {
                _createNewBitmap = true;
            }
        }
    }
}
