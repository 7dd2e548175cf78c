/*
 * Backs the interactive rows that Tools builds, routing their UI events to callbacks supplied by
 * the row's creator. RowHandlers holds the shared callbacks (other, clc, del) and row data (field,
 * key), and turns check, warning and long-press events into calls on them. For a long press, the
 * row's settings come from the pressed label's ClassId, parsed into a dictionary; they decide
 * between copying at once and offering a menu of copy, delete and a custom action. CounterHandler
 * sends a counter's new value through the same other callback, and ImageBytes serves a byte array
 * as a new stream on each request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Crashes;
using Microsoft.AppCenter.Analytics;
using Xamarin.Forms;
using Newtonsoft.Json;
using Xamarin.Essentials;
using ZXing.Net.Mobile.Forms;
using ZXing.Mobile;
using ZXing.QrCode.Internal;

namespace Common
{
    public partial class Tools
    {
        private sealed partial class RowHandlers
        {
            /// <summary>
            /// Receives the sender plus a tag: CHECK, WARNING, OTHERCAPTION, or a counter value as
            /// text.
            /// </summary>
            public Action<object, string> other;
            /// <summary>
            /// clc is the plain click callback, used only when other is unset; del receives a new
            /// label whose ClassId names the row to delete.
            /// </summary>
            public EventHandler clc, del;
            /// <summary>
            /// Row data that supplies the delkey, otherkey and clipboard values used by the
            /// long-press actions.
            /// </summary>
            public Dictionary<string, object> field;
            /// <summary>
            /// Fallback identifier that becomes the new label's ClassId when field has no delkey or
            /// otherkey.
            /// </summary>
            public string key;

            /// <summary>
            /// When other is set it takes the event with the CHECK tag and clc is skipped; when
            /// neither is set, nothing happens.
            /// </summary>
            internal void OnCheck(object o, EventArgs e)
            {
                if (other != null)
                {
                    other(o, "CHECK");
                    return;
                }
                if (clc != null)
                {
                    clc(o, e);
                }
            }

            internal void OnWarning(object o, EventArgs e)
            {
                other(o, "WARNING");
            }

            /// <summary>
            /// async void, so the action sheet is awaited without blocking the caller; a null
            /// sender or ClassId does nothing.
            /// </summary>
            internal async void OnLeftTextLongPress(LPLabel sender)
            {
                LPLabel value = sender;
                Dictionary<string, object> dic;
                if (value != null)
                {
                    if (value.ClassId != null)
                    {
                        try
                        {
                            string ss = value.ClassId;
                        }
                        catch
                        {
                            if (value == null)
                            {
                                Tools.ToEventBrinovo(new Dictionary<string, object>
                                    { { "type", "Exception" }, { "Error", "OnLongPress null sender" } }, null);
                            }
                            else
                            {
                                Tools.ToEventBrinovo(new Dictionary<string, object>
                                    { { "type", "Exception" }, { "Error", "OnLongPress sender NOT null" } }, null);
                            }
                        }
                        // Keys read from the parsed settings: clipboard, othercaption, rightbutton
                        // and backgroundcolor.
                        dic = Utils.DictFromString(value.ClassId, "", "");
                        // iOS gets no menu: the clipboard value is copied at once, a notice is
                        // shown, and any exception is ignored.
                        if (Tools.isIOS == true)
                        {
                            try
                            {
                                PlatformApp.ClipboardSet(Tools.DicValueString(dic, "clipboard"));
                                if (Tools.gLayout != null)
                                {
                                    Tools.QuickInfo(Tools.gLayout, "qw_copy.png", "Скопировано");
                                }
                            }
                            catch { }
                            return;
                        }
                        // Menu order: the custom caption (only if other is set), copy (if
                        // clipboard is non-empty), delete (only if del is set and no rightbutton
                        // is given).
                        List<string> items = new List<string> { };
                        if ((Tools.DicValueString(dic, "othercaption") != "") && (other != null))
                        {
                            items.Add(Tools.DicValueString(dic, "othercaption"));
                        }
                        if (Tools.DicValueString(dic, "clipboard") != "")
                        {
                            items.Add("Копировать");
                        }
                        if ((del != null) && (Tools.DicValueString(dic, "rightbutton") == ""))
                        {
                            items.Add("Удалить");
                        }
                        // Example: clipboard set, no caption, no del gives one item, so the text
                        // is copied without a menu; a lone custom caption still shows the sheet.
                        if ((Tools.DicValueString(dic, "clipboard") != "") && (items.Count == 1))
                        {
                            PlatformApp.ClipboardSet(Tools.DicValueString(dic, "clipboard"));
                            if (Tools.gLayout != null)
                            {
                                Tools.QuickInfo(Tools.gLayout, "qw_copy.png", "Скопировано");
                            }
                            return;
                        }
                        Page CurrentPage;
                        CurrentPage = Tools.CurrentPage();
                        // Highlights the row while the sheet is open, then restores ColorCell or
                        // the row's own backgroundcolor.
                        AbsoluteLayout Parent = (AbsoluteLayout)value.Parent;
                        Parent.BackgroundColor = Xamarin.Forms.Color.FromHex("b3ecff");
                        string action = await CurrentPage.DisplayActionSheet("Действие над строкой", "Отменить", null, items.ToArray());
                        Parent.BackgroundColor = Xamarin.Forms.Color.FromHex(Tools.ColorCell);
                        if (Tools.DicValueString(dic, "backgroundcolor") != "")
                        {
                            Parent.BackgroundColor = Xamarin.Forms.Color.FromHex(Tools.DicValueString(dic, "backgroundcolor"));
                        }
                        // The sheet returns null when it is dismissed without a choice.
                        if ((action == null) || (action == "Отменить"))
                        {
                            return;
                        }
                        if (action == "Копировать")
                        {
                            PlatformApp.ClipboardSet(Tools.DicValueString(field, "clipboard"));
                            if (Tools.gLayout == null)
                            {
                                return;
                            }
                            Tools.QuickInfo(Tools.gLayout, "qw_copy.png", "Скопировано");
                        }
                        // del gets a new label rather than the pressed one, carrying delkey or
                        // else key.
                        if (action == "Удалить")
                        {
                            LPLabel Sndr = new LPLabel();
                            Sndr.ClassId = Tools.DicValueString(field, "delkey");
                            if (Sndr.ClassId == "")
                            {
                                Sndr.ClassId = key;
                            }
                            del(Sndr, null);
                        }
                        // The chosen caption is matched against othercaption and other is called
                        // with the OTHERCAPTION tag and otherkey or key.
                        if (action == Tools.DicValueString(dic, "othercaption"))
                        {
                            LPLabel Sndr = new LPLabel();
                            Sndr.ClassId = Tools.DicValueString(field, "otherkey");
                            if (Sndr.ClassId == "")
                            {
                                Sndr.ClassId = key;
                            }
                            other(Sndr, "OTHERCAPTION");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each OpenStream call wraps the same array in a new MemoryStream, so the image can be
        /// read again from the start.
        /// </summary>
        private sealed class ImageBytes
        {
            public byte[] Bytes;

            internal System.IO.Stream OpenStream()
            {
                return new System.IO.MemoryStream(Bytes);
            }
        }

        private sealed class CounterHandler
        {
            public TornevioCount Counter;
            public RowHandlers Handlers;

            /// <summary>
            /// Forwards the counter itself as sender and the value as text, so 3 becomes "3".
            /// </summary>
            internal void OnValueChanged(int v)
            {
                Handlers.other(Counter, v.ToString());
            }
        }
    }
}
