// Stand-in of the Android head's camera VIN reader (VINRecognizer, absent from the first commit): the phone's camera
// and its text recognition. There is no camera here: it shows nothing, and taking a photo reads no VIN.
using System;
using System.Collections.Generic;

namespace Brinovo.Droid
{
    public class VINRecognizer
    {
        public void Create(Xamarin.Forms.AbsoluteLayout al, Func<List<string>, string> av, Action<string, byte[]> tp)
        {
        }

        public void TakePhoto(Xamarin.Forms.Rectangle rc, Xamarin.Forms.Size sz)
        {
        }
    }
}
