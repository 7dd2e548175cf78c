/*
 * Shows the user's cars as a horizontally paged carousel, one card per car, and lets the user
 * pick, inspect or delete a car. Prepare supplies the list, mode flag and callback; OnAppearing
 * then reloads or reuses the list, and UpdateCars builds at most three card layouts around the
 * current car. The scroll handler recycles those three cards as the user pages, so cars outside
 * the window are not drawn. Each card keeps its car's CarId in a hidden first label, which the
 * tap, detail and delete handlers read back to find the car's dictionary. Choosing a card stores
 * it as App.Car, persists its id and then routes by the mode flag; a confirmed delete removes the
 * car locally and redraws once the server call succeeds.
 */
using System;
using System.Collections.Generic;
using Common;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using CarDicList = System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>;

namespace Brinovo
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CarSelect : ContentPage
    {
        /// <summary>
        /// Set by OnDetail so the OnAppearing that follows the Profile page's return skips
        /// rebuilding the carousel once, then is cleared.
        /// </summary>
        private bool    stopupdate;
        /// <summary>
        /// Per-page copies of the car dictionaries, indexed from 1 by card number (card i is
        /// Cars[i-1]); DrawCar also stores each card's layout under the "view" key.
        /// </summary>
        private CarDicList    Cars;
        /// <summary>
        /// Holds the id of the car being deleted between OnDelete and the OnRemoveOk success
        /// callback.
        /// </summary>
        private Dictionary<string, object> gTempDic;
        /// <summary>
        /// Mode passed to Prepare; OnButtonClick uses it to decide what a card tap does, and 6
        /// disables selection.
        /// </summary>
        private int     gflag;
        private Action<Dictionary<string, object>>  OnSelectCar;
        /// <summary>
        /// Created in Prepare and shared by every card layout, so Prepare must run before
        /// UpdateCars.
        /// </summary>
        private TapGestureRecognizer    GRCar;

        public CarSelect()
        {
            InitializeComponent();
            On<Xamarin.Forms.PlatformConfiguration.iOS>().SetModalPresentationStyle(UIModalPresentationStyle.FullScreen);
            NavigationPage.SetHasNavigationBar(this,false);

            gTempDic = new Dictionary<string,object>();

            SizeChanged += (sender, e) =>
            {
                this.Resize();
            };
            App.TopMenuInit(main,this,caption,false);
            
            scroll.InitPaging();
            scroll.HideScrollBar = true;
            App.UpdateColor(main,"cap_back.png","cap_add.png");
            garazh.BackgroundColor = Color.FromHex(Tools.ColorBackground);
            scroll.BackgroundColor = Color.FromHex(Tools.ColorBackground);
            // Recycles the three card layouts: when one drifts more than two page widths from the
            // view, it is moved to the page on the opposite side and redrawn. With three or fewer
            // cars every card already exists, so nothing is moved.
            scroll.Scrolled += (se, ev) =>
            {
                if(Cars.Count <= 3) return;

                List<AbsoluteLayout>    ARC = new List<AbsoluteLayout>();

                // Children[0] is the spacer added by UpdateCars, so the cards are children 1 to 3.
                for(int i=1;i<=3;i++)
                {
                    ARC.Add((AbsoluteLayout)garazh.Children[i]);
                }
                // Sorting by X gives left, centre and right cards no matter how often they have
                // been moved.
                ARC.Sort((AbsoluteLayout a, AbsoluteLayout b) => {
                    if(a.X > b.X) return 1;
                    else if(a.X < b.X) return -1;
                    else return 0;
                });
                AbsoluteLayout  ArL = ARC[0];
                AbsoluteLayout  ArC = ARC[1];
                AbsoluteLayout  ArR = ARC[2];
                // Example with Width 400: ScrollX drops to 400 while the cards sit at 800, 1200
                // and 1600; 1600 > 400+800, so the right card becomes card 2 (left card's number
                // 3, minus 1) at X 400.
                if(ArR.X > scroll.ScrollX+Width*2) {
                    int cno = Tools.ToInt(ArL.ClassId);
                    // Card 1 is already the leftmost, so there is no earlier car to show.
                    if(cno == 1) return;
                    cno--;
                    PlatformApp.OutputDebugString("***Scrollleft");
                    DrawCar(ArR,cno);
                    AbsoluteLayout.SetLayoutBounds(ArR, new Rectangle((cno-1)*Width,0,Width,Height-40));
                    return;
                }
                // Mirror case: the left card falls two widths behind and becomes the card after
                // the current right one, unless that one is the last car.
                if(ArL.X < scroll.ScrollX-Width*2) {
                    int cno = Tools.ToInt(ArR.ClassId);
                    if(cno == Cars.Count) return;
                    cno++;
                    PlatformApp.OutputDebugString("***ScrollRight");
                    AbsoluteLayout.SetLayoutBounds(ArL, new Rectangle((cno-1)*Width,0,Width,Height-40));
                    DrawCar(ArL,cno);
                }
            };
        }

        private void Resize()
        {
            App.SwipeResize(this);
            App.AlignCaption(back,caption,add);
            // The scroll view and main2 get the same area between the top grid and the bottom
            // window.
            AbsoluteLayout.SetLayoutBounds(scroll, new Rectangle(0,Tools.TopGrid,Width,Height-Tools.TopGrid-Tools.BottomWindow));
            AbsoluteLayout.SetLayoutBounds(main2, new Rectangle(0,Tools.TopGrid,Width,Height-Tools.TopGrid-Tools.BottomWindow));
        }

        /// <summary>
        /// Must be called before the page appears; sets the list, the selection callback, the mode
        /// and the swipe-back screenshot, and picks the caption for garage mode 6.
        /// </summary>
        public void Prepare(int flag, CarDicList ar, Action<Dictionary<string, object>> sc, byte[] pshot)
        {
            App.UpdateColorScheme();
            garazh.BackgroundColor = Color.FromHex(Tools.ColorBackground);
            
            GRCar = new TapGestureRecognizer();
            GRCar.Tapped += OnButtonClick;

            App.SwipePrepare(swipeback,pshot);
            OnSelectCar = sc;
            Cars = ar;
            gflag = flag;

            caption.Text = "Выбор автомобиля";
            if( flag == 6) caption.Text = "Ваш гараж";
        }

        /// <summary>
        /// Handles a recognised phrase and returns true when it acted, false so the caller can try
        /// other handlers. Paging and selection use the 1-based page under the view.
        /// </summary>
        public bool SpeechCheck(string st,List<string> words)
        {
            if(st.IndexOf("дальше")>= 0 || st.IndexOf("вперёд")>= 0) {
                // Example: Width 400, ScrollX 800 gives page 3; with 5 cars it advances to 4 and
                // scrolls to 1200.
                int cr = (int)(scroll.ScrollX / Width)+1;
                if(cr < Cars.Count) cr++;
                scroll.ScrollToAsync((cr-1)*Width,0,true);
                return true;
            }
            if(st.IndexOf("назад")>=0 || st.IndexOf("предыдущ")>= 0) {
                int cr = (int)(scroll.ScrollX / Width)+1;
                if(cr > 1) {
                    cr--;
                    scroll.ScrollToAsync((cr-1)*Width,0,true);
                }
                return true;
            }
            if(st.IndexOf("закрыть")>= 0 || st.IndexOf("закрой")>= 0 || st.IndexOf("вернись")>= 0) {
                OnButtonClick(back,null);
                return true;
            }
            // Selection goes through the "view" layout stored by DrawCar, so it works only for a
            // page whose card has been drawn.
            if(words.IndexOf("да") >=0 || words.IndexOf("эта") >= 0 || st.IndexOf("выбрать")>=0) {
                int ix = (int)(scroll.ScrollX / Width)+1;
                if(ix >= 1 && ix <= Cars.Count && Cars[ix-1].ContainsKey("view"))
                    OnButtonClick(Cars[ix-1]["view"],null);
                return true;
            }
            // Adding needs both an add word and a vehicle word, so neither one alone triggers the
            // new-car page.
            if(st.IndexOf("добав") >=0 || words.IndexOf("новый")>=0) {
                if(st.IndexOf("машин")>=0 || st.IndexOf("автомоб")>=0 || st.IndexOf("мотоц")>=0) {
                    OnButtonClick(add,null);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Rebuilds the carousel around App.Car, falling back to the first car. For 5 cars with the
        /// current car third, cards 2 to 4 are drawn and the view scrolls to 2×Width.
        /// </summary>
        public void UpdateCars(bool add2)
        {
            garazh.Children.Clear();
            emptyL.IsVisible = (Cars == null || Cars.Count == 0);
            
            if(emptyL.IsVisible) {
                emptyL.FontSize = Tools.FontSmall;
                Size ss = PlatformApp.StringSize(emptyL.Text, "", Tools.FontSmall, Width-40);
                AbsoluteLayout.SetLayoutBounds(emptyL, new Rectangle(20,Tools.TopGrid,Width-40,ss.Height+1));
            }

            int cr = 0;
            for(int i=1;i<=Cars.Count;i++) {
                if(App.Car != null && Tools.DicValueString(Cars[i-1],"CarId") == Tools.DicValueString(App.Car,"CarId")) cr = i;
            }
            if(cr == 0) cr = 1;
            
            // Keeps a window of up to three cards. Example: with 5 cars and the current car first,
            // left becomes 1 and right grows from 2 to 3, so cards 1 to 3 are drawn.
            int left = cr-1;
            int right = cr+1;
            if(left < 1) {
                left = 1;
                if(Cars.Count >= 3) {
                    right++;
                    if(cr > 1) cr--;
                }
            }
            if(right > Cars.Count) {
                right = Cars.Count;
                if(Cars.Count >= 3) {
                    left--;
                    cr++;
                }
            }
            if(Cars.Count <= 3) left = 1;

            // Empty spacer placed at the last page's position, so the scrollable content spans
            // every car even though only three cards exist; it must stay at child index 0.
            AbsoluteLayout aC = new AbsoluteLayout();
            AbsoluteLayout.SetLayoutBounds(aC, new Rectangle((Cars.Count-1)*Width,0,Width,Height-40));
            garazh.Children.Add(aC);

            for(int i=left;i<=right;i++) {
                AbsoluteLayout  al = new AbsoluteLayout();
                AbsoluteLayout.SetLayoutBounds(al, new Rectangle((i-1)*Width,0,Width,Height-40));
                al.GestureRecognizers.Add(GRCar);
                DrawCar(al,i);
                garazh.Children.Add(al);
            }
            if(cr-1 > 0)
                scroll.ScrollToAsync((cr-1)*Width,0,false);
            else
                scroll.ScrollToAsync(0,0,false);

            // With no cars, right ends at 0, so the card loop adds nothing and only this hint is
            // shown.
            if(Cars.Count == 0) {
                LPLabel labl = new LPLabel();
                labl.Text = "Вы не добавили еще ни одного автомобиля в свой гараж. Для добавления нажмите на кнопку +(плюс) в верхнем правом углу экрана.";
                labl.FontSize = Tools.FontSmall;
                labl.VerticalTextAlignment = TextAlignment.Start;
                labl.HorizontalTextAlignment = TextAlignment.Center;
                labl.TextColor = Color.Gray;
                AbsoluteLayout.SetLayoutBounds(labl, new Rectangle(20,10,Width-40,200));
                garazh.Children.Add(labl);
            }
        }

        /// <summary>
        /// Draws card x (1-based) into an existing layout, clearing it first so recycled layouts
        /// can be reused. The card's number is stored in ClassId for the scroll handler.
        /// </summary>
        private void DrawCar(AbsoluteLayout al, int x)
        {
            Cars[x-1]["view"] = al;
            PlatformApp.OutputDebugString("CAR="+x.ToString());
            al.Children.Clear();
            al.BackgroundColor = Color.FromHex(Tools.ColorBackground);
            al.ClassId = x.ToString();

            Platform    pl = DependencyService.Get<Platform>(DependencyFetchTarget.GlobalInstance);
            // Must be the first child: OnDetail, OnDelete and OnButtonClick read the CarId from
            // Children[0].
            Label   l1 = new Label();
            l1.Text = Tools.DicValueString(Cars[x-1],"CarId");
            l1.IsVisible = false;
            al.Children.Add(l1);
            
            // A translucent silver frame under a white frame one unit smaller on each side
            // outlines the card.
            Frame   f1 = new Frame();
            f1.BackgroundColor = Color.Silver;
            f1.HasShadow = false;
            f1.Opacity = 0.2;
            AbsoluteLayout.SetLayoutBounds(f1, new Rectangle(20,20,Width-40,Height-Tools.TopGrid-40));
            al.Children.Add(f1);

            Frame   f2 = new Frame();
            f2.BackgroundColor = Color.White;
            f2.BorderColor = Color.White;
            f2.HasShadow = false;
            AbsoluteLayout.SetLayoutBounds(f2, new Rectangle(21,21,Width-42,Height-Tools.TopGrid-42));
            al.Children.Add(f2);

            // Height of the coloured information panel at the bottom of the card.
            double botom = 150;
            
            Frame   f3 = new Frame();
            f3.BackgroundColor = Color.FromHex("00cc99");
            f3.HasShadow = false;
            AbsoluteLayout.SetLayoutBounds(f3, new Rectangle(20,Height-20-Tools.TopGrid-botom,Width-40,botom));
            al.Children.Add(f3);

            // Thin square-cornered strip along the top edge of the panel.
            Frame   f4 = new Frame();
            f4.BackgroundColor = Color.FromHex("00cc99");
            f4.HasShadow = false;
            f4.CornerRadius = 0;
            AbsoluteLayout.SetLayoutBounds(f4, new Rectangle(20,Height-20-Tools.TopGrid-botom,Width-40,5));
            al.Children.Add(f4);

            Image   im = new Image();
            im.Source = Tools.CorrectUrl(Tools.DicValueString(Cars[x-1],"ImageLargeUri"), true);
            // The image is half the height below the top grid and is centred in the space above
            // the panel. Example: Height 800, TopGrid 60 gives height 365 and y
            // (800-20-60-130-365)/2 = 112.5.
            AbsoluteLayout.SetLayoutBounds(im, new Rectangle(40,(Height-20-Tools.TopGrid-130-((Height-10-Tools.TopGrid)/2))/2,Width-80,(Height-10-Tools.TopGrid)/2));
            al.Children.Add(im);

            // Starts 10 units inside the panel's top; each label below is placed at yp, then yp
            // advances by that label's measured height.
            double  yp = Height-20-Tools.TopGrid - botom+10;

            LPLabel labl = new LPLabel();
            labl.Text = Tools.DicValueString(Cars[x-1],"Title");
            labl.FontSize = Tools.FontMedium;
            labl.TextColor = Color.White;
            labl.FontAttributes = FontAttributes.Bold;
            Size ss = pl.StringSize(labl.Text, "Bold", labl.FontSize, Width-80);
            AbsoluteLayout.SetLayoutBounds(labl, new Rectangle(40,yp,Width-80,ss.Height));
            al.Children.Add(labl);
            yp += ss.Height;

            labl = new LPLabel();
            labl.Text = Tools.DicValueString(Cars[x-1],"Year");
            labl.FontSize = Tools.FontSmall;
            labl.TextColor = Color.White;
            ss = pl.StringSize(labl.Text, "", labl.FontSize, Width-80);
            AbsoluteLayout.SetLayoutBounds(labl, new Rectangle(40,yp,Width-80,ss.Height));
            al.Children.Add(labl);
            yp += ss.Height;

            labl = new LPLabel();
            labl.Text = Tools.DicValueString(Cars[x-1],"Vin");
            labl.FontSize = Tools.FontSmall;
            ss = pl.StringSize(labl.Text, "", labl.FontSize, Width-80);
            labl.TextColor = Color.White;
            AbsoluteLayout.SetLayoutBounds(labl, new Rectangle(40,yp,Width-80,ss.Height));
            al.Children.Add(labl);
            yp += ss.Height;

            // Row that opens the car's characteristics through OnDetail.
            AbsoluteLayout  al2 = new AbsoluteLayout();
            AbsoluteLayout.SetLayoutBounds(al2, new Rectangle(40,Height-20-Tools.TopGrid-50,Width-80,40));
            TapGestureRecognizer    rec2 = new TapGestureRecognizer();
            rec2.Tapped += OnDetail;
            al2.GestureRecognizers.Add(rec2);

            Image   im2 = new Image();
            im2.Source = "mnu_character.png";
            AbsoluteLayout.SetLayoutBounds(im2, new Rectangle(0, 5, 30,30));
            al2.Children.Add(im2);

            labl = new LPLabel();
            labl.Text = "Характеристики";
            labl.TextColor = Color.White;
            labl.FontSize = Tools.FontSmall;
            labl.VerticalTextAlignment = TextAlignment.Center;
            AbsoluteLayout.SetLayoutBounds(labl, new Rectangle(35, 0, Width-80,40));
            al2.Children.Add(labl);

            im2 = new Image();
            im2.Source = "next2.png";
            AbsoluteLayout.SetLayoutBounds(im2, new Rectangle(Width-90, 10, 20,20));
            al2.Children.Add(im2);
            
            al.Children.Add(al2);

            // Delete icon in the card's top right corner; its parent is the card, so OnDelete
            // finds the CarId label there.
            Image   yim = new Image();
            yim.Source = "clear.png";
            AbsoluteLayout.SetLayoutBounds(yim, new Rectangle(Width-70,30,40,40));
            TapGestureRecognizer    rec3 = new TapGestureRecognizer();
            rec3.Tapped += OnDelete;
            yim.GestureRecognizers.Add(rec3);
            al.Children.Add(yim);
        }

        private async void Error(string message) {
            Tools.Waiting(this,false);
            // If CheckAuthorize returns true, the error is not shown to the user.
            if(await App.CheckAuthorize(main,this,null,false)) return;
            App.MessageDialog(this,"Ошибка",App.Message(message));
        }

        private void OnAddCar(object sender, EventArgs e)
        {
            UpdateCars(true);
        }

        /// <summary>
        /// Opens the Profile page in mode 4 for the tapped row's car; the sender's parent is the
        /// card, whose first child holds the CarId.
        /// </summary>
        private void OnDetail(object sender, EventArgs e)
        {
            stopupdate = true;
            string  st = ((Label)(((AbsoluteLayout)((VisualElement)sender).Parent).Children[0])).Text;
            Dictionary<string,object>  di = CarFromId(st);

            Profile prof = new Profile();
            prof.Prepare(4,di,PlatformApp.ScreenShot());
            Navigation.PushModalAsync(prof);
        }

        /// <summary>
        /// Success callback of the delete request. It removes the car named in gTempDic, then makes
        /// the first remaining car current or clears the current car and its stored id.
        /// </summary>
        private void OnRemoveOk(string st)
        {
            foreach(Dictionary<string,object> di in Cars) {
                if(Tools.DicValueString(di,"CarId") == Tools.DicValueString(gTempDic,"carId")) {
                    Cars.Remove(di);
                    // Leaving the loop right after Remove is required, because changing a list
                    // while a foreach walks it throws.
                    break;
                }
            }
            if(Cars.Count > 0) {
                App.Car = new Dictionary<string, object>(Cars[0]);
                Xamarin.Forms.Application.Current.Properties["CarId"] = Tools.DicValueString(Cars[0],"CarId");
                Xamarin.Forms.Application.Current.SavePropertiesAsync();
                App.UpdateMainMenu = 1;
            } else {
                App.Car = null;
                Xamarin.Forms.Application.Current.Properties.Remove("CarId");
                Xamarin.Forms.Application.Current.SavePropertiesAsync();
                App.UpdateMainMenu = 1;
            }
            UpdateCars(false);
        }

        /// <summary>
        /// Asks for confirmation, then sends a delete request with the CarId in a JSON body;
        /// OnRemoveOk runs on success and Error on failure.
        /// </summary>
        private async void OnDelete(object sender, EventArgs e)
        {
            string  st = ((Label)(((AbsoluteLayout)((VisualElement)sender).Parent).Children[0])).Text;
            bool answer = await DisplayAlert("Удаление автомобиля", "Вы действительно хотите удалить этот автомобиль из Вашего гаража?", "Да", "Нет");
            if(answer) {
                var dic = new Dictionary<string, object>();
                dic["CarId"] = st;
                string cmd = Tools.urlroot2 + "Car";
                string st1 = Utils.JsonFromObject(dic,false);
                gTempDic["carId"] = st;

                Utils.DeleteUrlContent(cmd,OnRemoveOk,Error,st1,App.Maintoken);
            }
        }

        /// <summary>
        /// Returns the first car whose CarId matches, or null if none does.
        /// </summary>
        private Dictionary<string,object>  CarFromId(string st)
        {
            foreach(Dictionary<string,object> di in Cars) {
                if(Tools.DicValueString(di,"CarId") == st) return di;
            }
            return null;
        }

        private void OnSwipe(object sender, PanUpdatedEventArgs e)
        {
            // App.OnSwipe handles the pan; its callback closes this page.
            App.OnSwipe(this,sender,e,(sender2,e2) => {
                App.CloseWindow(this,"",false);
            });
        }
        
        /// <summary>
        /// Shared handler for the back and add buttons, card taps and speech selection. A card
        /// yields its CarId from the hidden label; other senders give an empty id, which matches no
        /// car.
        /// </summary>
        public async void OnButtonClick(object sender, EventArgs e)
        {
            if(sender == back) {
                IsEnabled = false;
                App.CloseWindow(this,"",true);
                return;
            }
            if(sender == add) {
                App.StartSubPage(this,main,"newcar");
                return;
            }

            // In garage mode, cards are only for viewing and deleting.
            if(gflag == 6) {    // Garazh
                return;
            }
            if(sender is AbsoluteLayout && !((AbsoluteLayout)sender).IsVisible) return;

            string  carId = "";
            if(sender.GetType().Name == "AbsoluteLayout") {
                carId = ((Label)(((AbsoluteLayout)sender).Children[0])).Text;
            }
            Dictionary<string,object>  car = CarFromId(carId);
            if(car != null) {
                // A copy of the chosen car becomes App.Car, and its id is saved to the app
                // properties so it persists.
                App.Car = new Dictionary<string, object>(car);
                Xamarin.Forms.Application.Current.Properties["CarId"] = carId;
                await Xamarin.Forms.Application.Current.SavePropertiesAsync();
                App.UpdateMainMenu = 1;

                // These modes hand off to App.CarSelectNext; mode 2 passes the car to the Prepare
                // callback and closes, mode 8 just closes.
                if(gflag == 1 || gflag == 3 || gflag == 4 || gflag == 5 || gflag == 7 || gflag == 9 || gflag == 12) {
                    App.CarSelectNext(gflag,this,car);
                }
                if(gflag == 2) {
                    if(OnSelectCar != null)
                        OnSelectCar(car);
                    App.CloseWindow(this,"",true);
                }
                if(gflag == 8) {
                    App.CloseWindow(this,"",true);
                }
            }
        }

        protected override void OnAppearing()
        {
            PlatformApp.StatusBarStyle(App.ColorStatusBar);
            // Delayed one-shot work: each branch returns false, so the timer runs only once.
            Device.StartTimer(TimeSpan.FromMilliseconds(200), () =>
            {
                Tools.ToLogString("CarSelectAppear", false);

                App.TopMenuInit(main,this,caption,true);

                if(stopupdate){
                    stopupdate = false;
                    return false;
                }
                // Reloads when no list has been given yet or the app flags the list as changed;
                // otherwise the current Cars are redrawn.
                if(Cars == null || App.UpdateCarList) {
                    App.UpdateCarList = false;
                    App.ReloadCars(this,()=>{
                        App.CurrentCar(App.CarList);
                        // Each dictionary is copied so the "view" entries DrawCar adds stay out of
                        // App.CarList.
                        Cars = new CarDicList();
                        foreach(Dictionary<string,object> di in App.CarList) {
                            Cars.Add(new Dictionary<string,object>(di));
                        }
                        this.UpdateCars(false);
                    },() => {
                    },false);
                } else {
                    this.UpdateCars(false);
                }
            return false;
            });
        }
    }
}
