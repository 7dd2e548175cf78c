/*
 * Builds a horizontal car menu from the shared App.CarList and routes taps to new-car,
 * car-selection or car-switching flows. The constructor installs the tap handler, Init loads the
 * list if needed, and UpdateMenu rebuilds the items and then MoveToActive scrolls to the active
 * one. Picking or creating a car saves its CarId as an application property, reloads the cars, and
 * only then hands the chosen dictionary to the caller's callback.
 */
namespace Brinovo
{
    using System;
    using System.Collections.Generic;
    using Xamarin.Forms;
    using Common;
    using ZXing;
    using Xamarin.Essentials;
    class TornevioCarMenu : TornevioMenu
    {
        /// <summary>
        /// Caller's callback, receiving the chosen car dictionary or an ARMINPUT result from the
        /// selection card.
        /// </summary>
        Action<Dictionary<string, object>> gFin;
        bool gAskVinButton;

        public TornevioCarMenu(ContentPage parent, Action<Dictionary<string, object>> click, bool askvinbutton = false) : base(null, null)
        {
            gFin = click;
            gAskVinButton = askvinbutton;
            // Checks run in order: an item without CarId (the "Новая" entries) opens the new-car
            // card; more than one car opens the selection card; an unloaded list goes through
            // OnSelectCar; otherwise the CarId is saved and the menu rebuilt from the cached list
            // without reloading.
            OnClick = (d) => {
                if (Tools.DicValueString(d, "CarId") == "")
                { // новое авто
                    TornevioTools.NewCarCard(parent, (d2) => {
                        App.Car = null;
                        App.CarList = null;
                        OnSelectCar(d2);
                     });
                    return;
                }
                if (App.CarList != null && App.CarList.Count > 1)
                { // список авто
                    TornevioTools.SelectCarCard(parent, (d2) => {
                        // An ARMINPUT result skips saving and reloading and goes straight to gFin.
                        if (Tools.DicValueString(d2, "MODE") == "ARMINPUT")
                        {
                            gFin(d2);
                            return;
                        }
                        OnSelectCar(d2);
                    }, false, gAskVinButton);
                    return;
                }
                if(App.CarList == null)
                {
                    OnSelectCar(d);
                    return;
                }
                // смена авто
                Tools.ApplicationPropertySave("CarId", Tools.DicValueString(d, "CarId"));
                App.CurrentCar(App.CarList);
                Init();
            };
        }

        public void Init()
        {
            // Without a cached list the cars are reloaded first, and failures are shown through
            // Error.
            if(App.CarList == null)
                TornevioTools.ReloadCars(() => {
                    App.CurrentCar(App.CarList);
                    UpdateMenu();
                    MoveToActive(true);
                }, Error, true);
            else
            {
                UpdateMenu();
                MoveToActive(true);
            }
        }

        void Error(string st)
        {
            Tools.MessageDialog(MessageDialogType.Error, "Загрузка гаража", App.Message(st), "OK", "");
        }

        private void UpdateMenu()
        {
            // Only the active car is listed unless exactly one car exists; e.g. three cars give
            // one item with a dropdown arrow, centred; one car gives that car plus "Новая"; zero
            // cars give only "Новая" with a car image.
            List<Dictionary<string, object>> l = new List<Dictionary<string, object>>(); ;
            foreach (Dictionary<string, object> d in App.CarList)
            {
                if (Tools.DicValueString(d, "CarId") == Tools.DicValueString(App.Car, "CarId"))
                    d["type"] = "MenuActive";
                d["caption"] = Tools.DicValueString(d, "Title");
                d["image"] = Tools.CorrectUrl(Tools.DicValueString(d, "ImageLargeUri"),true);
                d["imagebig"] = true;
                if (App.CarList.Count > 1)
                    d["rightimage"] = Tools.ColorRenlevexScheme + "renlevex_dropdown.png";
                if (App.CarList.Count == 1 || Tools.DicValueString(d, "CarId") == Tools.DicValueString(App.Car, "CarId"))
                    l.Add(d);
            }
            if (App.CarList.Count == 0)
            {
                l.Add(new Dictionary<string, object>() { { "caption", "Новая" }, { "image", "renlevex_car.png" }, { "Type", "MenuDot" } });
            }
            if (App.CarList.Count == 1)
            {
                l.Add(new Dictionary<string, object>() { { "caption", "Новая" }, { "Type", "MenuDot" } });
            }
            // Old items are cleared and the offset reset before the new items are added.
            ChildClear(true);
            ChildX = 10;
            foreach (Dictionary<string, object> d in l)
                AddItem(d);
            if (App.CarList.Count > 1)
                CenterContent();
        }

        private void OnSelectCar(Dictionary<string, object> d2)
        {
            Tools.ApplicationPropertySave("CarId", Tools.DicValueString(d2, "CarId"));
            TornevioTools.ReloadCars(() => {
                App.CurrentCar(App.CarList);
                UpdateMenu();
                MoveToActive(true);
                // gFin runs inside the reload's success callback, after the menu has been rebuilt
                // and scrolled to the active car.
                gFin(d2);
            }, Error, false);
        }
    }
}
