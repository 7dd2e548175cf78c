/*
 * Handles the events of a new-car entry popup. Pick lists and a VIN box write the user's choices
 * into the shared gDic dictionary. Each choice of year, make, model, modification or engine calls
 * NewCarLoadData2 with NewCarRequest(), then redraws through NewCarUpdate2 and exp.Realigh().
 * OnSendClick and OnApplyClick check the collected values, then either send them through SendTrace
 * or reload with OnApplyLoaded, which closes the popup and passes the response to ac on success.
 * Dynamic fields are edited through NewCarFieldScope objects, which change their own dictionary
 * and re-serialize the whole field list into gDic["NewCarFields"]; OnApplyClick parses that string
 * back. CodeLabelsScope and CodeLabelTapScope let the user tap a row of code labels, answer a
 * dialog, and report the full list of answers through a change callback.
 */
namespace Brinovo
{
    using System;

    internal partial class TornevioTools
    {
        private sealed partial class NewCarPopupScope
        {
            /// <summary>
            /// Handles the VIN edit, branching on the event name in s; i is not used. "Focused"
            /// opens the text keyboard, "TextChanged" normalizes and stores the text, and "Button"
            /// starts a VIN search.
            /// </summary>
            internal void OnVinExecute(int i, string s, Common.TornevioEdit e)
            {
                if (s == "Focused") Common.PlatformApp.ShowKeyboard(Xamarin.Forms.Keyboard.Text);
                if (s == "TextChanged")
                {
                    var edit = (Xamarin.Forms.InputView)e.Edit1;
                    // Upper-cases first so lowercase Cyrillic letters also match, then maps Latin
                    // O and Cyrillic look-alike letters to the Latin letter or digit they
                    // resemble. For example, typed "xto1" becomes "XTO1" and then "XT01", and
                    // Cyrillic "ХТА" becomes Latin "XTA".
                    var v = edit.Text.ToUpper().Replace("O", "0").Replace("А", "A").Replace("В", "B").Replace("Е", "E").Replace("К", "K").Replace("М", "M").Replace("Н", "H").Replace("Р", "P").Replace("С", "C").Replace("Т", "T").Replace("Х", "X").Replace("У", "Y").Replace("О", "0");
                    // Input longer than 17 characters is cut to its first 17.
                    if (v.Length > 17) v = v.Substring(0, 17);
                    // If the edit reports this assignment as another TextChanged, that pass
                    // produces the same string, so the comparison stops further assignments.
                    if (edit.Text != v) edit.Text = v;
                    // The value is stored trimmed, while the five-character rule below counts the
                    // untrimmed text.
                    gDic["NewCarVin"] = edit.Text.Trim();
                    // Five or more characters shows the search button as enabled; fewer shows it
                    // disabled.
                    if (edit.Text.Length >= 5)
                    {
                        e.RightButton.SetType(Common.TornevioButtonType.BlueSmall);
                    }
                    else
                    {
                        e.RightButton.SetType(Common.TornevioButtonType.DisabledSmall);
                    }
                    // Any edit resets NewCarCheckVin to false and NewCarRegim to empty, so values
                    // set for an earlier VIN do not stay paired with the new text.
                    gDic["NewCarCheckVin"] = false;
                    gDic["NewCarRegim"] = "";
                }
                if (s == "Button")
                {
                    // Applies the same five-character minimum as the enable rule, so a button
                    // event for shorter text is ignored.
                    if (e.Edit1.Text.Length < 5) return;
                    Common.PlatformApp.HideKeyboard();
                    OnSearchVin();
                }
            }

            /// <summary>
            /// On focus, opens a popup of four fixed vehicle-type names; other events are ignored.
            /// The list uses "name" as both key and display field, and the current NewCarTypeName
            /// marks the selection.
            /// </summary>
            internal void OnCarTypeExecute(int i, string s, Common.TornevioEdit e)
            {
                if (s == "Focused")
                {
                    var dsS = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
                    dsS.Add(new System.Collections.Generic.Dictionary<string, object>() { { "name", "Легковой автомобиль" } });
                    dsS.Add(new System.Collections.Generic.Dictionary<string, object>() { { "name", "Коммерческий транспорт" } });
                    dsS.Add(new System.Collections.Generic.Dictionary<string, object>() { { "name", "Грузовой транспорт" } });
                    dsS.Add(new System.Collections.Generic.Dictionary<string, object>() { { "name", "Мототехника" } });
                    TornevioTools.TornevioPopupList(parent, "Тип ТС", dsS, "name", "name", Common.Tools.DicValueString(gDic, "NewCarTypeName"),
                      new System.Action<System.Collections.Generic.Dictionary<string, object>>((System.Collections.Generic.Dictionary<string, object> d) => {
                          // The selection callback stores the chosen name and shows it in slot 1
                          // of the edit. Nothing is reloaded here, unlike the year, make and model
                          // pickers.
                          gDic["NewCarTypeName"] = Common.Tools.DicValueString(d, "Name");
                          e.SetValue(1, Common.Tools.DicValueString(d, "Name"));
                      })
                    );
                }
            }

            /// <summary>
            /// Follows the same pattern with 20 fixed body types, saved under NewCarKuzovName,
            /// which OnSendClick checks first.
            /// </summary>
            internal void OnBodyTypeExecute(int i, string s, Common.TornevioEdit e)
            {
                if (s == "Focused")
                {
                    var dsS = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
                    dsS.Add(new System.Collections.Generic.Dictionary<string, object>() { { "name", "Aвтобус" } });
                    dsS.Add(new System.Collections.Generic.Dictionary<string, object>() { { "name", "Cо съёмным верхом" } });
                    dsS.Add(new System.Collections.Generic.Dictionary<string, object>() { { "name", "Амфибия" } });
                    dsS.Add(new System.Collections.Generic.Dictionary<string, object>() { { "name", "Бортовая платформа" } });
                    dsS.Add(new System.Collections.Generic.Dictionary<string, object>() { { "name", "Бортовая платформа, сдвоенная кабина" } });
                    dsS.Add(new System.Collections.Generic.Dictionary<string, object>() { { "name", "Бортовая платформа, ходовая часть" } });
                    dsS.Add(new System.Collections.Generic.Dictionary<string, object>() { { "name", "Вездеход открытый" } });
                    dsS.Add(new System.Collections.Generic.Dictionary<string, object>() { { "name", "Внедорожник" } });
                    dsS.Add(new System.Collections.Generic.Dictionary<string, object>() { { "name", "Кабриолет" } });
                    dsS.Add(new System.Collections.Generic.Dictionary<string, object>() { { "name", "Купе" } });
                    dsS.Add(new System.Collections.Generic.Dictionary<string, object>() { { "name", "Микроавтобус" } });
                    dsS.Add(new System.Collections.Generic.Dictionary<string, object>() { { "name", "Минивэн" } });
                    dsS.Add(new System.Collections.Generic.Dictionary<string, object>() { { "name", "Пикап" } });
                    dsS.Add(new System.Collections.Generic.Dictionary<string, object>() { { "name", "Самосвал" } });
                    dsS.Add(new System.Collections.Generic.Dictionary<string, object>() { { "name", "Седан" } });
                    dsS.Add(new System.Collections.Generic.Dictionary<string, object>() { { "name", "Тарга" } });
                    dsS.Add(new System.Collections.Generic.Dictionary<string, object>() { { "name", "Тягач" } });
                    dsS.Add(new System.Collections.Generic.Dictionary<string, object>() { { "name", "Универсал" } });
                    dsS.Add(new System.Collections.Generic.Dictionary<string, object>() { { "name", "Фургон" } });
                    dsS.Add(new System.Collections.Generic.Dictionary<string, object>() { { "name", "Хэтчбек" } });
                    TornevioTools.TornevioPopupList(parent, "Тип кузова", dsS, "name", "name", Common.Tools.DicValueString(gDic, "NewCarKuzovName"),
                      new System.Action<System.Collections.Generic.Dictionary<string, object>>((System.Collections.Generic.Dictionary<string, object> d) => {
                          gDic["NewCarKuzovName"] = Common.Tools.DicValueString(d, "Name");
                          e.SetValue(1, Common.Tools.DicValueString(d, "Name"));
                      })
                    );
                }
            }

            /// <summary>
            /// Follows the same pattern with four fuel types, saved under NewCarFuelName.
            /// </summary>
            internal void OnFuelTypeExecute(int i, string s, Common.TornevioEdit e)
            {
                if (s == "Focused")
                {
                    var dsS = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
                    dsS.Add(new System.Collections.Generic.Dictionary<string, object>() { { "name", "Бензин" } });
                    dsS.Add(new System.Collections.Generic.Dictionary<string, object>() { { "name", "Дизель" } });
                    dsS.Add(new System.Collections.Generic.Dictionary<string, object>() { { "name", "Гибридный" } });
                    dsS.Add(new System.Collections.Generic.Dictionary<string, object>() { { "name", "Электрический" } });
                    TornevioTools.TornevioPopupList(parent, "Тип топлива", dsS, "name", "name", Common.Tools.DicValueString(gDic, "NewCarFuelName"),
                      new System.Action<System.Collections.Generic.Dictionary<string, object>>((System.Collections.Generic.Dictionary<string, object> d) => {
                          gDic["NewCarFuelName"] = Common.Tools.DicValueString(d, "Name");
                          e.SetValue(1, Common.Tools.DicValueString(d, "Name"));
                      })
                    );
                }
            }

            /// <summary>
            /// Follows the same pattern with three drive types, saved under NewCarPrivodName.
            /// </summary>
            internal void OnDriveTypeExecute(int i, string s, Common.TornevioEdit e)
            {
                if (s == "Focused")
                {
                    var dsS = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
                    dsS.Add(new System.Collections.Generic.Dictionary<string, object>() { { "name", "Передний" } });
                    dsS.Add(new System.Collections.Generic.Dictionary<string, object>() { { "name", "Задний" } });
                    dsS.Add(new System.Collections.Generic.Dictionary<string, object>() { { "name", "Полный" } });
                    TornevioTools.TornevioPopupList(parent, "Привод", dsS, "name", "name", Common.Tools.DicValueString(gDic, "NewCarPrivodName"),
                      new System.Action<System.Collections.Generic.Dictionary<string, object>>((System.Collections.Generic.Dictionary<string, object> d) => {
                          gDic["NewCarPrivodName"] = Common.Tools.DicValueString(d, "Name");
                          e.SetValue(1, Common.Tools.DicValueString(d, "Name"));
                      })
                    );
                }
            }

            /// <summary>
            /// Copies eleven gDic values into the request first, then checks eight of them in a
            /// fixed order. The first empty one shows a warning naming it, and nothing is sent.
            /// Vin, Engine and EngineCapacity are sent even when empty.
            /// </summary>
            internal void OnSendClick(object o, System.EventArgs e)
            {
                var dic = new System.Collections.Generic.Dictionary<string, object>();
                dic["Vin"] = Common.Tools.DicValueString(gDic, "NewCarVin");
                dic["Year"] = Common.Tools.DicValueString(gDic, "NewCarYear");
                dic["CarType"] = Common.Tools.DicValueString(gDic, "NewCarTypeName");
                dic["BodyType"] = Common.Tools.DicValueString(gDic, "NewCarKuzovName");
                dic["FuelType"] = Common.Tools.DicValueString(gDic, "NewCarFuelName");
                dic["DriveType"] = Common.Tools.DicValueString(gDic, "NewCarPrivodName");
                dic["Producer"] = Common.Tools.DicValueString(gDic, "NewCarProducerName");
                dic["Model"] = Common.Tools.DicValueString(gDic, "NewCarModelName");
                dic["Engine"] = Common.Tools.DicValueString(gDic, "NewCarEngineName");
                dic["HP"] = Common.Tools.DicValueString(gDic, "NewCarPower");
                dic["EngineCapacity"] = Common.Tools.DicValueString(gDic, "NewCarVolume");
                // The order of these checks decides which warning appears when several values are
                // missing. Body type is reported before fuel, drive, vehicle type, year, make,
                // model and power.
                if (Common.Tools.DicValueString(gDic, "NewCarKuzovName") == "")
                {
                    Common.Tools.MessageDialog(Common.MessageDialogType.Warning, "Новый автомобиль", "Вы не указали тип кузова");
                    return;
                }
                if (Common.Tools.DicValueString(gDic, "NewCarFuelName") == "")
                {
                    Common.Tools.MessageDialog(Common.MessageDialogType.Warning, "Новый автомобиль", "Вы не указали тип топлива");
                    return;
                }
                if (Common.Tools.DicValueString(gDic, "NewCarPrivodName") == "")
                {
                    Common.Tools.MessageDialog(Common.MessageDialogType.Warning, "Новый автомобиль", "Вы не указали привод");
                    return;
                }
                if (Common.Tools.DicValueString(gDic, "NewCarTypeName") == "")
                {
                    Common.Tools.MessageDialog(Common.MessageDialogType.Warning, "Новый автомобиль", "Вы не указали тип транспортного средства");
                    return;
                }
                if (Common.Tools.DicValueString(gDic, "NewCarYear") == "")
                {
                    Common.Tools.MessageDialog(Common.MessageDialogType.Warning, "Новый автомобиль", "Вы не указали год выпуска транспортного средства");
                    return;
                }
                if (Common.Tools.DicValueString(gDic, "NewCarProducerName") == "")
                {
                    Common.Tools.MessageDialog(Common.MessageDialogType.Warning, "Новый автомобиль", "Вы не указали марку транспортного средства");
                    return;
                }
                if (Common.Tools.DicValueString(gDic, "NewCarModelName") == "")
                {
                    Common.Tools.MessageDialog(Common.MessageDialogType.Warning, "Новый автомобиль", "Вы не указали модель транспортного средства");
                    return;
                }
                if (Common.Tools.DicValueString(gDic, "NewCarPower") == "")
                {
                    Common.Tools.MessageDialog(Common.MessageDialogType.Warning, "Новый автомобиль", "Вы не указали мощность двигателя");
                    return;
                }

                // The callback delegate is created on the first send and kept in onSendDone, so
                // later sends reuse the same instance.
                TornevioTools.SendTrace(2, dic, onSendDone ?? (onSendDone = new System.Action<string>(OnSendDone)));
            }

            /// <summary>
            /// Shows a thank-you message and closes the popup; the string passed back by SendTrace
            /// is not read.
            /// </summary>
            internal void OnSendDone(string s5)
            {
                Common.Tools.MessageDialog(Common.MessageDialogType.Info, "Новый автомобиль", "Спасибо! Ваши данные переданы в обработку.");
                exp.Close();
            }

            internal void OnYearExecute(int i, string s, Common.TornevioEdit e)
            {
                if (s == "Focused")
                {
                    // The year list is stored in gDic under NewCarYears as a ready list object,
                    // not a serialized string. Any other type there makes the cast throw
                    // InvalidCastException.
                    var list = (System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>)Common.Tools.DicValue(gDic, "NewCarYears");
                    TornevioTools.TornevioPopupList(parent, "Год выпуска", list, "year", "year", Common.Tools.DicValueString(gDic, "NewCarYear"),
                      new System.Action<System.Collections.Generic.Dictionary<string, object>>((System.Collections.Generic.Dictionary<string, object> d) => {
                          gDic["NewCarYear"] = Common.Tools.DicValueString(d, "year");
                          e.SetValue(1, Common.Tools.DicValueString(d, "year"));
                          // The new year is written to gDic before NewCarRequest() builds the
                          // reload request. The response then redraws the popup through
                          // NewCarUpdate2 and exp.Realigh().
                          TornevioTools.NewCarLoadData2(parent, TornevioTools.NewCarRequest(),
                            onYearLoaded ?? (onYearLoaded = new System.Action<System.Collections.Generic.Dictionary<string, object>>((System.Collections.Generic.Dictionary<string, object> dic) => {
                                TornevioTools.NewCarUpdate2(parent, exp, ac); exp.Realigh();
                            }))
                          );
                      })
                    );
                }
            }

            internal void OnProducerExecute(int i, string s, Common.TornevioEdit e)
            {
                if (s == "Focused")
                {
                    // Makes are held in gDic as a serialized string and parsed with
                    // DatasetFromString each time the popup opens. ProducerId is the popup key and
                    // Name is shown.
                    var list = Common.Utils.DatasetFromString(Common.Tools.DicValueString(gDic, "NewCarProducers"));
                    TornevioTools.TornevioPopupList(parent, "Марка", list, "ProducerId", "Name", Common.Tools.DicValueString(gDic, "NewCarProducerId"),
                      new System.Action<System.Collections.Generic.Dictionary<string, object>>((System.Collections.Generic.Dictionary<string, object> d) => {
                          // Both id and name are stored: the id marks the selection when the popup
                          // is next opened, and the name is what OnSendClick checks and sends.
                          gDic["NewCarProducerId"] = Common.Tools.DicValueString(d, "ProducerId");
                          gDic["NewCarProducerName"] = Common.Tools.DicValueString(d, "Name");
                          e.SetValue(1, Common.Tools.DicValueString(d, "Name"));
                          TornevioTools.NewCarLoadData2(parent, TornevioTools.NewCarRequest(),
                            onProducerLoaded ?? (onProducerLoaded = new System.Action<System.Collections.Generic.Dictionary<string, object>>((System.Collections.Generic.Dictionary<string, object> dic) => {
                                TornevioTools.NewCarUpdate2(parent, exp, ac); exp.Realigh();
                            }))
                          );
                      })
                    );
                }
            }

            /// <summary>
            /// Model picker with the same store-then-reload flow, plus detail rows for each item
            /// and group headers.
            /// </summary>
            internal void OnModelExecute(int i, string s, Common.TornevioEdit e)
            {
                if (s == "Focused")
                {
                    // mark is local to this call, so each opening of the popup starts header
                    // grouping again from an empty type.
                    var mark = "";
                    var list = Common.Utils.DatasetFromString(Common.Tools.DicValueString(gDic, "NewCarModels"));
                    TornevioTools.TornevioPopupList(parent, "Модель", list, "ModelId", "name", Common.Tools.DicValueString(gDic, "NewCarModelId"),
                      new System.Action<System.Collections.Generic.Dictionary<string, object>>((System.Collections.Generic.Dictionary<string, object> d) => {
                          gDic["NewCarModelId"] = Common.Tools.DicValueString(d, "ModelId");
                          gDic["NewCarModelName"] = Common.Tools.DicValueString(d, "Name");
                          // The model's CarType is saved as NewCarType along with its id and name.
                          gDic["NewCarType"] = Common.Tools.DicValueString(d, "CarType");
                          e.SetValue(1, Common.Tools.DicValueString(d, "Name"));
                          TornevioTools.NewCarLoadData2(parent, TornevioTools.NewCarRequest(),
                            onModelLoaded ?? (onModelLoaded = new System.Action<System.Collections.Generic.Dictionary<string, object>>((System.Collections.Generic.Dictionary<string, object> dic) => {
                                TornevioTools.NewCarUpdate2(parent, exp, ac); exp.Realigh();
                            }))
                          );
                      }), null,
                      new System.Func<System.Collections.Generic.Dictionary<string, object>, System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>>((System.Collections.Generic.Dictionary<string, object> d) => {
                          // Builds the detail rows for each model: one key/value pair showing its
                          // Produced value under a year-of-production label.
                          return new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>() {
                                                new System.Collections.Generic.Dictionary<string, object>(){ { "key", "Год выпуска" }, { "value", Common.Tools.DicValueString(d, "Produced") } }
                                            };
                      }),
                      new System.Func<System.Collections.Generic.Dictionary<string, object>, string>((System.Collections.Generic.Dictionary<string, object> d) => {
                          // The header function returns a type name only when an item's CarType
                          // differs from the one seen on the previous call; otherwise it returns
                          // null. For example, items with CarType 1, 1, 2 give a header, null,
                          // then a header. If the list is not ordered by CarType, the same header
                          // can appear more than once.
                          if (mark != Common.Tools.DicValueString(d, "CarType"))
                          {
                              mark = Common.Tools.DicValueString(d, "CarType");
                              var name = "[без названия]";
                              // Looks up the type name in gNewCarTypeList by Id. If no entry
                              // matches, the text "[без названия]" is returned instead.
                              foreach (var d2 in gNewCarTypeList)
                              {
                                  if (Common.Tools.DicValueString(d2, "Id") == mark)
                                  {
                                      name = Common.Tools.DicValueString(d2, "Name"); break;
                                  }
                              }
                              return name;
                          }
                          return null;
                      })
                    );
                }
            }

            /// <summary>
            /// Modification picker. Besides storing the id and name, it may also fill the engine
            /// power from the chosen entry.
            /// </summary>
            internal void OnModificationExecute(int i, string s, Common.TornevioEdit e)
            {
                if (s == "Focused")
                {
                    var list = Common.Utils.DatasetFromString(Common.Tools.DicValueString(gDic, "NewCarModelTypes"));
                    TornevioTools.TornevioPopupList(parent, "Модификация", list, "ModelTypeId", "Name", Common.Tools.DicValueString(gDic, "NewCarModelTypeId"),
                      new System.Action<System.Collections.Generic.Dictionary<string, object>>((System.Collections.Generic.Dictionary<string, object> d) => {
                          gDic["NewCarModelTypeId"] = Common.Tools.DicValueString(d, "ModelTypeId");
                          gDic["NewCarModelTypeName"] = Common.Tools.DicValueString(d, "Name");
                          // NewCarPower is overwritten only when the trimmed HorsePower text
                          // passes IsJustSignes against digits, dot, space and the letters "лсЛС".
                          // Otherwise the earlier power value stays.
                          if (Common.Utils.IsJustSignes(Common.Tools.DicValueString(d, "HorsePower").Trim(), "0123456789.лсЛС "))
                              gDic["NewCarPower"] = Common.Utils.JustSignes(Common.Tools.DicValueString(d, "HorsePower"), "0123456789");
                          e.SetValue(1, Common.Tools.DicValueString(d, "Name"));
                          TornevioTools.NewCarLoadData2(parent, TornevioTools.NewCarRequest(),
                            onModelTypeLoaded ?? (onModelTypeLoaded = new System.Action<System.Collections.Generic.Dictionary<string, object>>((System.Collections.Generic.Dictionary<string, object> dic) => {
                                TornevioTools.NewCarUpdate2(parent, exp, ac); exp.Realigh();
                            }))
                          );
                      }), null,
                      new System.Func<System.Collections.Generic.Dictionary<string, object>, System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>>((System.Collections.Generic.Dictionary<string, object> d) => {
                          // Builds six detail rows per modification: engine volume, horse power,
                          // engine model, fuel type, drive type and transmission type. The final
                          // null passes no header function, so this list is not grouped.
                          return new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>() {
                                                new System.Collections.Generic.Dictionary<string, object>(){ { "key", "Объём двигателя" }, { "value", Common.Tools.DicValueString(d, "Litres") } },
                                                new System.Collections.Generic.Dictionary<string, object>(){ { "key", "Лошадиные силы " }, { "value", Common.Tools.DicValueString(d, "HorsePower") } },
                                                new System.Collections.Generic.Dictionary<string, object>(){ { "key", "Модель двигателя" }, { "value", Common.Tools.DicValueString(d, "EngineModel") } },
                                                new System.Collections.Generic.Dictionary<string, object>(){ { "key", "Тип топлива" }, { "value", Common.Tools.DicValueString(d, "EngineType") } },
                                                new System.Collections.Generic.Dictionary<string, object>(){ { "key", "Тип привода" }, { "value", Common.Tools.DicValueString(d, "DriveType") } },
                                                new System.Collections.Generic.Dictionary<string, object>(){ { "key", "Тип трансмиссии" }, { "value", Common.Tools.DicValueString(d, "TransType") } }
                                            };
                      }),
                      null
                    );
                }
            }

            /// <summary>
            /// Engine picker with the same store-then-reload pattern as the make picker, using the
            /// NewCarEngines string from gDic.
            /// </summary>
            internal void OnEngineExecute(int i, string s, Common.TornevioEdit e)
            {
                if (s == "Focused")
                {
                    var list = Common.Utils.DatasetFromString(Common.Tools.DicValueString(gDic, "NewCarEngines"));
                    TornevioTools.TornevioPopupList(parent, "Модель двигателя", list, "id", "name", Common.Tools.DicValueString(gDic, "NewCarEngineId"),
                      new System.Action<System.Collections.Generic.Dictionary<string, object>>((System.Collections.Generic.Dictionary<string, object> d) => {
                          gDic["NewCarEngineId"] = Common.Tools.DicValueString(d, "EngineId");
                          gDic["NewCarEngineName"] = Common.Tools.DicValueString(d, "Name");
                          e.SetValue(1, Common.Tools.DicValueString(d, "Name"));
                          TornevioTools.NewCarLoadData2(parent, TornevioTools.NewCarRequest(),
                            onEngineLoaded ?? (onEngineLoaded = new System.Action<System.Collections.Generic.Dictionary<string, object>>((System.Collections.Generic.Dictionary<string, object> dic) => {
                                TornevioTools.NewCarUpdate2(parent, exp, ac); exp.Realigh();
                            }))
                          );
                      })
                    );
                }
            }

            internal void OnApplyClick(object o, System.EventArgs e)
            {
                // Parses the serialized NewCarFields back from gDic. Every NewCarFieldScope
                // handler rewrites that string after each change, so this sees the latest edits.
                var list = Common.Utils.DatasetFromString(Common.Tools.DicValueString(gDic, "NewCarFields"));
                foreach (var d in list)
                {
                    // Only fields with RequiredLevel 1 are checked. A field counts as filled if
                    // either its entered NewCarValue or its CarFieldValue is non-empty. The first
                    // unfilled field shows a warning with its CarFieldName and stops the apply.
                    if (Common.Tools.DicValueInt(d, "RequiredLevel") == 1)
                    {
                        if (Common.Tools.DicValueString(d, "NewCarValue") == "" && Common.Tools.DicValueString(d, "CarFieldValue") == "")
                        {
                            Common.Tools.MessageDialog(Common.MessageDialogType.Warning, "Новый автомобиль", "Не заполнено поле " + Common.Tools.DicValueString(d, "CarFieldName"));
                            return;
                        }
                    }
                }
                // Once every required field passes, reloads data with the cached OnApplyLoaded
                // delegate as the callback.
                TornevioTools.NewCarLoadData2(parent, TornevioTools.NewCarRequest(),
                  onApplyLoaded ?? (onApplyLoaded = new System.Action<System.Collections.Generic.Dictionary<string, object>>(OnApplyLoaded))
                );
            }

            /// <summary>
            /// Redraws from the response before checking it, so a failed apply leaves the popup
            /// open with refreshed contents. On IsSuccess the popup closes first, and ac then
            /// receives the whole response dictionary.
            /// </summary>
            internal void OnApplyLoaded(System.Collections.Generic.Dictionary<string, object> dic)
            {
                TornevioTools.NewCarUpdate2(parent, exp, ac); exp.Realigh();
                if (Common.Tools.DicValueBoolean(dic, "IsSuccess"))
                {
                    exp.Close();
                    ac(dic);
                }
            }
        }

        /// <summary>
        /// Holds one dynamic field's dictionary and a link back to the field list. f must be the
        /// same dictionary object that sits in fieldsScope.fields: the handlers change f and then
        /// serialize fields, and only that serialized string reaches gDic.
        /// </summary>
        private sealed class NewCarFieldScope
        {
            public System.Collections.Generic.Dictionary<string, object> f;
            public TornevioTools.NewCarFieldsScope fieldsScope;

            /// <summary>
            /// Runs on every event kind, because s is not checked. The limit is the first element
            /// of MaxLength as parsed by ListFromString; an empty list means no limit. For example,
            /// with a limit of 10 and 12 characters typed, the first 10 are kept and written back
            /// to the edit.
            /// </summary>
            internal void OnTextExecute(int i, string s, Common.TornevioEdit e)
            {
                var maxLength = Common.Utils.ListFromString(Common.Tools.DicValueString(f, "MaxLength"));
                var value = e.GetValue(1).ToString();
                if (maxLength.Count > 0 && value.Length > Common.Tools.ToInt(maxLength[0]))
                {
                    value = value.Substring(0, Common.Tools.ToInt(maxLength[0]));
                    e.Edit1.Text = value;
                }
                f["NewCarValue"] = value;
                // Re-serializes the entire field list, not just this field, into
                // popupScope.gDic["NewCarFields"], where OnApplyClick reads it.
                fieldsScope.popupScope.gDic["NewCarFields"] = Common.Utils.JsonFromObject(fieldsScope.fields, true);
            }

            internal void OnNumberExecute(int i, string s, Common.TornevioEdit e)
            {
                // Stores the value after JustSignes filters it with the digit set. The edit's own
                // text is not rewritten, and s is not checked.
                f["NewCarValue"] = Common.Utils.JustSignes(e.GetValue(1).ToString(), "0123456789");
                fieldsScope.popupScope.gDic["NewCarFields"] = Common.Utils.JsonFromObject(fieldsScope.fields, true);
            }

            /// <summary>
            /// On focus, shows the field's Values list keyed by tvid. The chosen tvid becomes
            /// NewCarValue, and its CarFieldValue text becomes both NewCarValueName and the shown
            /// text.
            /// </summary>
            internal void OnListExecute(int i, string s, Common.TornevioEdit e)
            {
                if (s == "Focused")
                {
                    var list = Common.Utils.DatasetFromString(Common.Tools.DicValueString(f, "Values"));
                    TornevioTools.TornevioPopupList(fieldsScope.popupScope.parent, Common.Tools.DicValueString(f, "CarFieldName"), list, "tvid", "CarFieldValue", Common.Tools.DicValueString(f, "NewCarValue"),
                      new System.Action<System.Collections.Generic.Dictionary<string, object>>((System.Collections.Generic.Dictionary<string, object> d) => {
                          f["NewCarValue"] = Common.Tools.DicValueString(d, "tvid");
                          f["NewCarValueName"] = Common.Tools.DicValueString(d, "CarFieldValue");
                          fieldsScope.popupScope.gDic["NewCarFields"] = Common.Utils.JsonFromObject(fieldsScope.fields, true);
                          e.SetValue(1, Common.Tools.DicValueString(d, "CarFieldValue"));
                      })
                    );
                }
            }

            internal void OnListChanged(System.Collections.Generic.List<string> li2)
            {
                // Stores the whole list as JSON in NewCarValue and leaves NewCarValueName
                // unchanged.
                f["NewCarValue"] = Common.Utils.JsonFromObject(li2, true);
                fieldsScope.popupScope.gDic["NewCarFields"] = Common.Utils.JsonFromObject(fieldsScope.fields, true);
            }

            internal void OnSingleValueExecute(int i, string s, Common.TornevioEdit e)
            {
                if (s == "TextChanged")
                {
                    // Wraps the typed text in a one-element list, so NewCarValue keeps the same
                    // JSON list form as multi-value fields; the plain text goes to
                    // NewCarValueName.
                    var values = new System.Collections.Generic.List<string>();
                    values.Add(e.Edit1.Text);
                    f["NewCarValue"] = Common.Utils.JsonFromObject(values, true);
                    f["NewCarValueName"] = e.Edit1.Text;
                    fieldsScope.popupScope.gDic["NewCarFields"] = Common.Utils.JsonFromObject(fieldsScope.fields, true);
                }
            }

            internal void OnMultiValueExecute(int i, string s, Common.TornevioEdit e)
            {
                if (s == "Focused")
                {
                    // Opens the list editor with the current values parsed from NewCarValue.
                    // Nothing is stored until the editor calls back.
                    var values = Common.Utils.ListFromString(Common.Tools.DicValueString(f, "NewCarValue"));
                    TornevioTools.EditListPopup(fieldsScope.popupScope.parent, Common.Tools.DicValueString(f, "CarFieldName"), values,
                      new System.Action<System.Collections.Generic.List<string>>((System.Collections.Generic.List<string> li2) => {
                          // Joins the entries with ", " for display. For example, ["A", "B"] shows
                          // "A, B", and an empty list shows an empty string.
                          var text = "";
                          foreach (var d in li2)
                          {
                              if (text != "") text += ", ";
                              text += d;
                          }
                          e.SetValue(1, text);
                          f["NewCarValue"] = Common.Utils.JsonFromObject(li2, true);
                          f["NewCarValueName"] = text;
                          fieldsScope.popupScope.gDic["NewCarFields"] = Common.Utils.JsonFromObject(fieldsScope.fields, true);
                      })
                    );
                }
            }
        }

        /// <summary>
        /// Shared by all NewCarFieldScope objects of one popup. fields is the list they serialize,
        /// and popupScope gives access to gDic and parent.
        /// </summary>
        private sealed class NewCarFieldsScope
        {
            public System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> fields;
            public TornevioTools.NewCarPopupScope popupScope;
        }

        /// <summary>
        /// mc holds a character count for each label, as strings, and li3 holds the answers; both
        /// are indexed by label number minus one. change receives li3 after each answer.
        /// </summary>
        private sealed class CodeLabelsScope
        {
            public System.Collections.Generic.List<string> mc;
            public Xamarin.Forms.AbsoluteLayout parent;
            public System.Collections.Generic.List<string> li3;
            public System.Action<System.Collections.Generic.List<string>> change;

            internal void OnLabelTapped(object o, System.EventArgs e)
            {
                // A new tap scope is made for each tap, so each dialog keeps its own label, index
                // and length.
                var tap = new CodeLabelTapScope();
                tap.labelsScope = this;
                tap.o = o;
                // The label number is read from ClassId after its first two characters; for
                // example, ClassId "ab4" gives 4. Numbering starts at 1.
                tap.i = Common.Tools.ToInt(((Xamarin.Forms.Label)o).ClassId.Substring(2));
                // The default length of 3 is used when mc has no entry for this label.
                tap.cnt = 3;
                if (tap.i <= mc.Count) tap.cnt = Common.Tools.ToInt(mc[tap.i - 1]);
                var value = ((Xamarin.Forms.Label)o).Text;
                // A label made only of zeros counts as empty, so the dialog opens blank; for
                // example, "000" becomes "".
                if (value.Replace("0", "") == "") value = "";
                var caption = "Значение в поле";
                // Labels 4 and 5 share a caption, as do labels 6 and 7. Numbers outside 1 to 11
                // keep the generic caption set above.
                if (tap.i == 1) caption = "Тип автомобиля";
                if (tap.i == 2) caption = "Заводской номер";
                if (tap.i == 3) caption = "Уровень электрооснащенности";
                if (tap.i == 4 || tap.i == 5) caption = "Дополнительная комплектация";
                if (tap.i == 6) caption = "Код краски";
                if (tap.i == 7) caption = "Код краски";
                if (tap.i == 8) caption = "Код обивки салона";
                if (tap.i == 9) caption = "Технические характеристики";
                if (tap.i == 10) caption = "Отделка сидений";
                if (tap.i == 11) caption = "Вид внутренней отделки";
                // Passes cnt and the current value to the dialog, and routes the answer to
                // tap.OnAnswer.
                TornevioTools.AskDialog(parent, caption, Common.AskDialogType.String, new System.Action<string>(tap.OnAnswer), tap.cnt, value, true);
            }
        }

        private sealed class CodeLabelTapScope
        {
            public object o;
            public int cnt;
            public int i;
            public TornevioTools.CodeLabelsScope labelsScope;

            /// <summary>
            /// A non-empty answer is shown upper case, in bold, with the main text colour. An empty
            /// answer restores a row of cnt zeros in the grey colour, so cnt must be at most 13 or
            /// Substring throws.
            /// </summary>
            internal void OnAnswer(string s)
            {
                var label = (Xamarin.Forms.Label)o;
                if (s != "")
                {
                    label.Text = s.ToUpper();
                    label.FontAttributes = Xamarin.Forms.FontAttributes.Bold;
                    label.TextColor = Xamarin.Forms.Color.FromHex(Common.Tools.ColorRenlevexText);
                }
                else
                {
                    label.FontAttributes = Xamarin.Forms.FontAttributes.None;
                    label.Text = "0000000000000".Substring(0, cnt);
                    label.TextColor = Xamarin.Forms.Color.FromHex(Common.Tools.ColorRenlevexGrayText);
                }
                // li3 gets the answer as typed, not upper-cased, and must have at least i entries.
                // change is called with the whole list after every answer, including an empty one.
                labelsScope.li3[i - 1] = s;
                labelsScope.change(labelsScope.li3);
            }
        }
    }
}
