/*
 * Checks a chosen car against the server's car list and reports the outcome through a callback. It
 * also passes a setting straight to application properties, copies car data, and leaves the given
 * strings alone. ServerCarSelect calls App.ReloadCars and searches App.CarList inside the first
 * callback. The other callback answers false with no result.
 */
using System;
using System.Collections.Generic;
using Common;

namespace Brinovo
{
    public static partial class config
    {
        // Смена автомобиля сверяется с гаражом на сервере: в rez["Car"] - запись автомобиля с сервера
        public static void ServerCarSelect(Dictionary<string, object> car, Action<Dictionary<string, object>, bool, Dictionary<string, object>> fin, bool force, byte[] shot)
        {
            App.ReloadCars(null, () =>
            {
                foreach (Dictionary<string, object> d in App.CarList)
                {
                    if (Tools.DicValueString(d, "CarId") == Tools.DicValueString(car, "CarId"))
                    {
                        // запись с сервера поверх выбранной: отметки страницы (needappear) остаются
                        Dictionary<string, object> c = new Dictionary<string, object>(car);
                        // Server values replace the selected car's values for the same keys, and
                        // keys that only the selection has are kept. Example: selected {CarId:5,
                        // needappear:true} and server {CarId:5, Name:X} give {CarId:5,
                        // needappear:true, Name:X}.
                        foreach (KeyValuePair<string, object> kv in d)
                            c[kv.Key] = kv.Value;
                        fin(car, true, new Dictionary<string, object>() { { "Car", c } });
                        return;
                    }
                }
                // The loop stops at the first match, so reaching here means no CarId in the list
                // reads the same as the selected one.
                fin(car, false, null);
            }, () => fin(car, false, null), true);
        }

        public static void SaveToUserSettings(string key, string value)
        {
            Tools.ApplicationPropertySave(key, value);
        }

        public static Dictionary<string, object> RenderCarData(Dictionary<string, object> car)
        {
            // This is a shallow copy: adding or replacing keys in the result leaves car untouched,
            // but nested objects are shared.
            return new Dictionary<string, object>(car);
        }

        // строки по умолчанию (DefaultStrings) этот сервер не присылает
        public static void RenderStrings(Dictionary<string, object> strings)
        {
        }
    }
}
