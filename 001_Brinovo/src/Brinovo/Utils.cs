/*
 * Holds a plain value type made of four unsigned 32-bit fields in the Brinovo namespace.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Drawing.Imaging;
using Xamarin.Essentials;
using Xamarin.Forms;
using Plugin.Media;
using Plugin.Media.Abstractions;

using Common;
using Newtonsoft.Json;

namespace Brinovo
{
    struct ABCDStruct
    {
        public uint A;
        public uint B;
        public uint C;
        public uint D;
    }
}
