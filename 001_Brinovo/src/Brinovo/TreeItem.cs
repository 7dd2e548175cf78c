/*
 * Plain data holder with no behavior: public id and parentid strings, an integer rpos and a
 * childrens flag.
 */
using System;

namespace Brinovo
{
    [Xamarin.Forms.Xaml.XamlCompilation(Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    class TreeItem
    {
        public String id;
        public String parentid;
        public int rpos;
        public Boolean childrens;
    }
}
