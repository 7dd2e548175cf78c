using System;
using Xamarin.Forms;
using System.Collections.Generic;

namespace Common
{
	/// <summary>
	/// Styled button
	/// </summary>
	public class TornevioButton : AbsoluteLayout
	{
		#region private

		RFrame		gFrameDot;
		Frame		gFrame;
		RLabel		gLabel;
		Image		gImage;
		Image		gRightImage;
		string		grightimage;
		string      gimage;
		bool        gimagebig;
		double      gwidth;
		string		gcaption;

		#endregion

		public TornevioButtonType Type;
		public Dictionary<string, object> UserData;

		public TornevioButton(TornevioButtonType type, string caption, double width, EventHandler click = null, string image = null, string rightimage = null, bool imagebig = false)
		{
			gimage = image;
			gimagebig = imagebig;
			Type = type;
			grightimage = rightimage;

			if (width == 0)
			{
				string style = "Bold";
				if (type == TornevioButtonType.Orange || type == TornevioButtonType.Disabled)
					style = "BigBold";
				if(type == TornevioButtonType.BlueSmall)
					style = "";
				width = PlatformApp.StringSize(caption, style, Tools.FontSmall, 1000).Width + 20;
				if (gimage != "" && gimage != null)
				{
					width += 35;
				}
				if (rightimage != null && rightimage != "")
				{
					width += 35;
				}
			}
			gwidth = width;
            int height = 50;
			gcaption = caption;
			if (type == TornevioButtonType.BlueSmall || type == TornevioButtonType.GraySmall || type == TornevioButtonType.GrayBlueSmall || type == TornevioButtonType.MenuActive || type == TornevioButtonType.MenuInactive || type == TornevioButtonType.MenuDot)
				height = 40;

			if (type == TornevioButtonType.MenuDot || type == TornevioButtonType.Dot || type == TornevioButtonType.DotPopup)
			{
				gFrameDot = new RFrame();
				gFrameDot.HasShadow = false;
				gFrameDot.CornerRadius = 20;
				gFrameDot.BorderWidth = 0;
				gFrameDot.BorderStyle = "";
				AbsoluteLayout.SetLayoutBounds(gFrameDot, new Rectangle(0, 0, width, height));
				Children.Add(gFrameDot);
			}
			else
			{
				gFrame = new Frame();
				gFrame.HasShadow = false;
				gFrame.CornerRadius = 20;
				AbsoluteLayout.SetLayoutBounds(gFrame, new Rectangle(0, 0, width, height));
				Children.Add(gFrame);
			}

			gLabel = new RLabel();
			gLabel.Text = caption;
			gLabel.TextColor = Color.FromHex(Tools.ColorRenlevexText);
			gLabel.VerticalTextAlignment = TextAlignment.Center;
			gLabel.HorizontalTextAlignment = TextAlignment.Center;
			gLabel.IsEnabled = false;
			if (gFrame != null)
			{
				gFrame.IsEnabled = false;
			}
			if (gFrameDot != null)
			{
				gFrameDot.IsEnabled = false;
			}

			if (gimage != "" && gimage != null)
			{
				gImage = new Image();
				gImage.Source = image;
				gImage.IsEnabled = false;
				Children.Add(gImage);
			}
			if (grightimage != null && grightimage != "")
			{
				gRightImage = new Image();
				gRightImage.Source = grightimage;
				gRightImage.IsEnabled = false;
				Children.Add(gRightImage);
			}
			Children.Add(gLabel);

			WidthRequest = width;
			HeightRequest = height;

			TapGestureRecognizer tap = new TapGestureRecognizer();
			tap.Tapped += click;
			GestureRecognizers.Add(tap);

			SetType(type);
		}

		public void Resize(double width)
		{
			if (width == 0)
			{
				string style = "Bold";
				if (Type == TornevioButtonType.Orange || Type == TornevioButtonType.Disabled)
					style = "BigBold";
				if (Type == TornevioButtonType.BlueSmall)
					style = "";
				width = PlatformApp.StringSize(gLabel.Text, style, Tools.FontSmall, 1000).Width + 40;
				if (gimage != "" && gimage != null)
				{
					if (gimagebig)
					{
						width += 65;
					}
					else
					{
						width += 35;
					}
				}
				if (gRightImage != null)
				{
					width += 35;
				}
			}
			gwidth = width;
            int height = 50;

			if (Type == TornevioButtonType.BlueSmall || Type == TornevioButtonType.GraySmall || Type == TornevioButtonType.GrayBlueSmall || Type == TornevioButtonType.MenuActive || Type == TornevioButtonType.MenuInactive || Type == TornevioButtonType.MenuDot)
				height = 40;

			if (Type == TornevioButtonType.MenuDot || Type == TornevioButtonType.Dot || Type == TornevioButtonType.DotPopup)
			{
				AbsoluteLayout.SetLayoutBounds(gFrameDot, new Rectangle(0, 0, width, height));
			}
			else
			{
				AbsoluteLayout.SetLayoutBounds(gFrame, new Rectangle(0, 0, width, height));
			}
			WidthRequest = width;
			HeightRequest = height;

			SetType(Type);
		}

		// свой цвет кнопки и текста
		public void SetColor(string color, string fcolor)
		{
			if (gFrame != null)
				gFrame.BackgroundColor = Color.FromHex(color);
			if (gFrameDot != null)
				gFrameDot.BackgroundColor = Color.FromHex(color);
			gLabel.TextColor = Color.FromHex(fcolor);
		}

		public void SetType(TornevioButtonType type)
		{
			Type = type;
			// стиль текста в зависимости от типа кнопки
			string style = "Bold";
            int height = 50;

			if (type == TornevioButtonType.Orange || type == TornevioButtonType.Disabled)
				style = "BigBold";
			if (type == TornevioButtonType.BlueSmall)
				style = "";

			if (gFrame != null)
				gFrame.BackgroundColor = Color.FromHex(Tools.ColorRenlevexButtonGray);
			if (gFrameDot != null)
				gFrameDot.BackgroundColor = Color.FromHex(Tools.ColorRenlevexButtonGray);
			if (type == TornevioButtonType.GraySmall || type == TornevioButtonType.GrayBlueSmall || type == TornevioButtonType.MenuInactive || type == TornevioButtonType.MenuActive || type == TornevioButtonType.GraySmall || type == TornevioButtonType.BlueSmall || type == TornevioButtonType.MenuDot || type == TornevioButtonType.DisabledSmall)
				height = 40;

			if (type == TornevioButtonType.Orange || type == TornevioButtonType.BlueSmall)
			{
				gFrame.BackgroundColor = Color.FromHex(Tools.ColorRenlevexBlue);
			}
			if (type == TornevioButtonType.Dot || type == TornevioButtonType.MenuDot)
			{
				gFrameDot.BackgroundColor = Color.FromHex(Tools.ColorRenlevexBackground);
				gFrameDot.BorderColor = Color.FromHex(Tools.ColorRenlevexButtonDot);
				gFrameDot.BorderStyle = "DOT";
				gFrameDot.BorderWidth = 1;
			}
			if (type == TornevioButtonType.MenuInactive || type == TornevioButtonType.MenuDot)
				style = "";
			if (type == TornevioButtonType.DotPopup)
			{
				gFrameDot.BackgroundColor = Color.FromHex(Tools.ColorRenlevexFrame);
				gFrameDot.BorderColor = Color.FromHex(Tools.ColorRenlevexButtonDot);
				gFrameDot.BorderStyle = "DOT";
				gFrameDot.BorderWidth = 1;
			}
			gLabel.FontSize = Tools.FontSizeFromStyle(style);
			gLabel.FontAttributes = Tools.FontAttributesFromStyle(style);

			if (type == TornevioButtonType.Disabled || type == TornevioButtonType.DisabledSmall)
			{
				gFrame.BackgroundColor = Color.FromHex(Tools.ColorRenlevexButtonDisabled);
			}

			if (type == TornevioButtonType.Orange)
			{
				gLabel.TextColor = Color.FromHex("FFFFFF");
			}
			if (type == TornevioButtonType.BlueSmall)
			{
				gLabel.TextColor = Color.FromHex("FFFFFF");
			}
			if (type == TornevioButtonType.Gray || type == TornevioButtonType.GrayBlueSmall)
			{
				gLabel.TextColor = Color.FromHex(Tools.ColorRenlevexBlue);
			}
			if (type == TornevioButtonType.Dot || type == TornevioButtonType.DotPopup)
			{
				gLabel.TextColor = Color.FromHex(Tools.ColorRenlevexBlue);
			}
			if (type == TornevioButtonType.MenuActive || type == TornevioButtonType.GraySmall)
			{
				gLabel.TextColor = Color.FromHex(Tools.ColorRenlevexText);
			}
			if (type == TornevioButtonType.MenuInactive || type == TornevioButtonType.MenuDot)
			{
				gLabel.TextColor = Color.FromHex(Tools.ColorRenlevexGrayText);
			}
			if (type == TornevioButtonType.Disabled || type == TornevioButtonType.DisabledSmall)
			{
				gLabel.TextColor = Color.FromHex(Tools.ColorRenlevexBackground);
			}

			// расчет ширины текста для позиционирования внутри кнопки
			Size stringSize = PlatformApp.StringSize(gcaption, style, gLabel.FontSize, 1000);

			// расчет размера под картинку
			int ileft = 0;
			int iright = 0;
			if (gimage != "" && gimage != null)
			{
				ileft = 30; // иконка слева
				if (gimagebig)
				{
					ileft = 65;
				}
			}
			if (grightimage != null && grightimage != "")
			{
				iright = 30; // иконка справа
			}

			// расчет положения текста внутри кнопки
			double left = (gwidth - (stringSize.Width + ileft + iright)) / 2;
			AbsoluteLayout.SetLayoutBounds(gLabel, new Rectangle(left + ileft, 0, stringSize.Width + 10, height));
			gLabel.HorizontalTextAlignment = TextAlignment.Start;

			if (gImage != null)
			{
				if (gimagebig)
				{
					// иконка слева большая
					AbsoluteLayout.SetLayoutBounds(gImage, new Rectangle(left, (height - 60) / 2, 60, 60));
				}
				else
				{
					// иконка слева маленькая
					AbsoluteLayout.SetLayoutBounds(gImage, new Rectangle(left - 5, (height - 30) / 2, 30, 30));
				}
				gImage.IsEnabled = false;
			}

			if (gRightImage != null)
			{
				// иконка справа
				AbsoluteLayout.SetLayoutBounds(gRightImage, new Rectangle(left + ileft + stringSize.Width + 5, (height - 30) / 2, 30, 30));
				gRightImage.IsEnabled = false;
			}

			IsEnabled = type != TornevioButtonType.Disabled;

			if (type == TornevioButtonType.BlueSmall || type == TornevioButtonType.GraySmall || type == TornevioButtonType.GrayBlueSmall || type == TornevioButtonType.DisabledSmall)
				gFrame.CornerRadius = 16;
		}

		public void Refresh()
		{
			SetType(Type);
		}

		public void SetCaption(string cap)
		{
			gLabel.Text = cap;
			SetType(Type);
		}
	}
}
