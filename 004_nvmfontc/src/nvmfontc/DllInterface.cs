/*
 * Declares two cdecl entry points of nvmfontcDLL.dll. For GetCharacterImage, the retBuff array is
 * marshaled back to the caller after the call.
 */
using System.Runtime.InteropServices;

namespace nvmfontc
{
    class DllInterface
    {
        [ DllImport( "nvmfontcDLL.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern void DllCharBitmap( );

        [ DllImport( "nvmfontcDLL.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern int GetCharacterImage( ushort cCharacter, string cFont, uint nFontSize, uint xStyle, int len, [ Out ] char[ ] retBuff );
   }
}
