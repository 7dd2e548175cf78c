#pragma warning disable 1591

namespace Brinovo.Droid
{
	public partial class Resource
	{
		public class Drawable
		{
			
			public const int abc_ab_share_pack_mtrl_alpha = 2131230726;
			
			public const int abc_action_bar_item_background_material = 2131230727;
			
			public const int abc_btn_borderless_material = 2131230728;
			
			public const int abc_btn_check_material = 2131230729;
			
			public const int abc_btn_check_material_anim = 2131230730;
			
			public const int abc_btn_check_to_on_mtrl_000 = 2131230731;
			
			public const int abc_btn_check_to_on_mtrl_015 = 2131230732;
			
			public const int abc_btn_colored_material = 2131230733;
			
			public const int abc_btn_default_mtrl_shape = 2131230734;
			
			public const int abc_btn_radio_material = 2131230735;
			
			public const int abc_btn_radio_material_anim = 2131230736;
			
			public const int abc_btn_radio_to_on_mtrl_000 = 2131230737;
			
			public const int abc_btn_radio_to_on_mtrl_015 = 2131230738;
			
			public const int abc_btn_switch_to_on_mtrl_00001 = 2131230739;
			
			public const int abc_btn_switch_to_on_mtrl_00012 = 2131230740;
			
			public const int abc_cab_background_internal_bg = 2131230741;
			
			public const int abc_cab_background_top_material = 2131230742;
			
			public const int abc_cab_background_top_mtrl_alpha = 2131230743;
			
			public const int abc_control_background_material = 2131230744;
			
			public const int abc_dialog_material_background = 2131230745;
			
			public const int abc_edit_text_material = 2131230746;
			
			public const int abc_ic_ab_back_material = 2131230747;
			
			public const int abc_ic_arrow_drop_right_black_24dp = 2131230748;
			
			public const int abc_ic_clear_material = 2131230749;
			
			public const int abc_ic_commit_search_api_mtrl_alpha = 2131230750;
			
			public const int abc_ic_go_search_api_material = 2131230751;
			
			public const int abc_ic_menu_copy_mtrl_am_alpha = 2131230752;
			
			public const int abc_ic_menu_cut_mtrl_alpha = 2131230753;
			
			public const int abc_ic_menu_overflow_material = 2131230754;
			
			public const int abc_ic_menu_paste_mtrl_am_alpha = 2131230755;
			
			public const int abc_ic_menu_selectall_mtrl_alpha = 2131230756;
			
			public const int abc_ic_menu_share_mtrl_alpha = 2131230757;
			
			public const int abc_ic_search_api_material = 2131230758;
			
			public const int abc_ic_star_black_16dp = 2131230759;
			
			public const int abc_ic_star_black_36dp = 2131230760;
			
			public const int abc_ic_star_black_48dp = 2131230761;
			
			public const int abc_ic_star_half_black_16dp = 2131230762;
			
			public const int abc_ic_star_half_black_36dp = 2131230763;
			
			public const int abc_ic_star_half_black_48dp = 2131230764;
			
			public const int abc_ic_voice_search_api_material = 2131230765;
			
			public const int abc_item_background_holo_dark = 2131230766;
			
			public const int abc_item_background_holo_light = 2131230767;
			
			public const int abc_list_divider_material = 2131230768;
			
			public const int abc_list_divider_mtrl_alpha = 2131230769;
			
			public const int abc_list_focused_holo = 2131230770;
			
			public const int abc_list_longpressed_holo = 2131230771;
			
			public const int abc_list_pressed_holo_dark = 2131230772;
			
			public const int abc_list_pressed_holo_light = 2131230773;
			
			public const int abc_list_selector_background_transition_holo_dark = 2131230774;
			
			public const int abc_list_selector_background_transition_holo_light = 2131230775;
			
			public const int abc_list_selector_disabled_holo_dark = 2131230776;
			
			public const int abc_list_selector_disabled_holo_light = 2131230777;
			
			public const int abc_list_selector_holo_dark = 2131230778;
			
			public const int abc_list_selector_holo_light = 2131230779;
			
			public const int abc_menu_hardkey_panel_mtrl_mult = 2131230780;
			
			public const int abc_popup_background_mtrl_mult = 2131230781;
			
			public const int abc_ratingbar_indicator_material = 2131230782;
			
			public const int abc_ratingbar_material = 2131230783;
			
			public const int abc_ratingbar_small_material = 2131230784;
			
			public const int abc_scrubber_control_off_mtrl_alpha = 2131230785;
			
			public const int abc_scrubber_control_to_pressed_mtrl_000 = 2131230786;
			
			public const int abc_scrubber_control_to_pressed_mtrl_005 = 2131230787;
			
			public const int abc_scrubber_primary_mtrl_alpha = 2131230788;
			
			public const int abc_scrubber_track_mtrl_alpha = 2131230789;
			
			public const int abc_seekbar_thumb_material = 2131230790;
			
			public const int abc_seekbar_tick_mark_material = 2131230791;
			
			public const int abc_seekbar_track_material = 2131230792;
			
			public const int abc_spinner_mtrl_am_alpha = 2131230793;
			
			public const int abc_spinner_textfield_background_material = 2131230794;
			
			public const int abc_switch_thumb_material = 2131230795;
			
			public const int abc_switch_track_mtrl_alpha = 2131230796;
			
			public const int abc_tab_indicator_material = 2131230797;
			
			public const int abc_tab_indicator_mtrl_alpha = 2131230798;
			
			public const int abc_text_cursor_material = 2131230799;
			
			public const int abc_text_select_handle_left_mtrl_dark = 2131230800;
			
			public const int abc_text_select_handle_left_mtrl_light = 2131230801;
			
			public const int abc_text_select_handle_middle_mtrl_dark = 2131230802;
			
			public const int abc_text_select_handle_middle_mtrl_light = 2131230803;
			
			public const int abc_text_select_handle_right_mtrl_dark = 2131230804;
			
			public const int abc_text_select_handle_right_mtrl_light = 2131230805;
			
			public const int abc_textfield_activated_mtrl_alpha = 2131230806;
			
			public const int abc_textfield_default_mtrl_alpha = 2131230807;
			
			public const int abc_textfield_search_activated_mtrl_alpha = 2131230808;
			
			public const int abc_textfield_search_default_mtrl_alpha = 2131230809;
			
			public const int abc_textfield_search_material = 2131230810;
			
			public const int abc_vector_test = 2131230811;
			
			public const int ac_b_tab_catalog = 2131230812;
			
			public const int ac_b_tab_order = 2131230813;
			
			public const int ac_b_tab_profil = 2131230814;
			
			public const int ac_b_tab_search = 2131230815;
			
			public const int ac_tab_catalog = 2131230816;
			
			public const int ac_tab_order = 2131230817;
			
			public const int ac_tab_profil = 2131230818;
			
			public const int ac_tab_search = 2131230819;
			
			public const int address = 2131230820;
			
			public const int avd_hide_password = 2131230821;
			
			public const int avd_show_password = 2131230822;
			
			public const int b_btn_blue = 2131230823;
			
			public const int b_cap_add = 2131230824;
			
			public const int b_cap_back = 2131230825;
			
			public const int b_cap_basket = 2131230826;
			
			public const int b_cap_calendar = 2131230827;
			
			public const int b_cap_calendar2 = 2131230828;
			
			public const int b_cap_change = 2131230829;
			
			public const int b_cap_close = 2131230830;
			
			public const int b_cap_cupon = 2131230831;
			
			public const int b_cap_exit = 2131230832;
			
			public const int b_cap_filter = 2131230833;
			
			public const int b_cap_filter2 = 2131230834;
			
			public const int b_cap_list = 2131230835;
			
			public const int b_cap_map = 2131230836;
			
			public const int b_cap_next = 2131230837;
			
			public const int b_cap_ok = 2131230838;
			
			public const int b_cap_plane = 2131230839;
			
			public const int b_cap_recicle = 2131230840;
			
			public const int b_cap_send = 2131230841;
			
			public const int b_cap_speech = 2131230842;
			
			public const int b_cap_speechoff = 2131230843;
			
			public const int b_ico_start0 = 2131230844;
			
			public const int b_renlevex_basket_blue = 2131230845;
			
			public const int b_renlevex_basket_gray = 2131230846;
			
			public const int b_renlevex_bookmark = 2131230847;
			
			public const int b_renlevex_bookmark4 = 2131230848;
			
			public const int b_renlevex_capsearch = 2131230849;
			
			public const int b_renlevex_cardhor = 2131230850;
			
			public const int b_renlevex_cardhor_active = 2131230851;
			
			public const int b_renlevex_cardvert = 2131230852;
			
			public const int b_renlevex_cardvert_active = 2131230853;
			
			public const int b_renlevex_category = 2131230854;
			
			public const int b_renlevex_check = 2131230855;
			
			public const int b_renlevex_check_off = 2131230856;
			
			public const int b_renlevex_check_on = 2131230857;
			
			public const int b_renlevex_close = 2131230858;
			
			public const int b_renlevex_delete = 2131230859;
			
			public const int b_renlevex_detail = 2131230860;
			
			public const int b_renlevex_dial = 2131230861;
			
			public const int b_renlevex_dot = 2131230862;
			
			public const int b_renlevex_dropdown = 2131230863;
			
			public const int b_renlevex_forum = 2131230864;
			
			public const int b_renlevex_help = 2131230865;
			
			public const int b_renlevex_mappoint = 2131230866;
			
			public const int b_renlevex_message = 2131230867;
			
			public const int b_renlevex_minus = 2131230868;
			
			public const int b_renlevex_mnu_basket = 2131230869;
			
			public const int b_renlevex_mnu_basket_active = 2131230870;
			
			public const int b_renlevex_mnu_brinovo = 2131230871;
			
			public const int b_renlevex_mnu_brinovo_active = 2131230872;
			
			public const int b_renlevex_mnu_garazh = 2131230873;
			
			public const int b_renlevex_mnu_garazh_active = 2131230874;
			
			public const int b_renlevex_mnu_order = 2131230875;
			
			public const int b_renlevex_mnu_order_active = 2131230876;
			
			public const int b_renlevex_mnu_profil = 2131230877;
			
			public const int b_renlevex_mnu_profil_active = 2131230878;
			
			public const int b_renlevex_office = 2131230879;
			
			public const int b_renlevex_pay_app = 2131230880;
			
			public const int b_renlevex_pay_card = 2131230881;
			
			public const int b_renlevex_pay_cash = 2131230882;
			
			public const int b_renlevex_pay_other = 2131230883;
			
			public const int b_renlevex_pay_sber = 2131230884;
			
			public const int b_renlevex_pay_sbp = 2131230885;
			
			public const int b_renlevex_phone = 2131230886;
			
			public const int b_renlevex_plus = 2131230887;
			
			public const int b_renlevex_popup_back = 2131230888;
			
			public const int b_renlevex_popup_close = 2131230889;
			
			public const int b_renlevex_popup_minus = 2131230890;
			
			public const int b_renlevex_popup_minus_disabled = 2131230891;
			
			public const int b_renlevex_popup_plus = 2131230892;
			
			public const int b_renlevex_popup_plus_disabled = 2131230893;
			
			public const int b_renlevex_profile = 2131230894;
			
			public const int b_renlevex_radio_off = 2131230895;
			
			public const int b_renlevex_radio_on = 2131230896;
			
			public const int b_renlevex_search = 2131230897;
			
			public const int b_renlevex_sort = 2131230898;
			
			public const int b_renlevex_star_f = 2131230899;
			
			public const int b_renlevex_switch_off = 2131230900;
			
			public const int b_renlevex_switch_on = 2131230901;
			
			public const int b_renlevex_switch_thumb = 2131230902;
			
			public const int b_renlevex_time = 2131230903;
			
			public const int b_mnu_start0 = 2131230904;
			
			public const int b_pass_btn = 2131230905;
			
			public const int b_pass_empty = 2131230906;
			
			public const int b_pass_fill = 2131230907;
			
			public const int b_pass_touch = 2131230908;
			
			public const int b_start_pic2 = 2131230909;
			
			public const int b_start_pic3 = 2131230910;
			
			public const int b_start_pic4 = 2131230911;
			
			public const int b_tab_basket = 2131230912;
			
			public const int b_tab_catalog = 2131230913;
			
			public const int b_tab_order = 2131230914;
			
			public const int b_tab_profil = 2131230915;
			
			public const int b_tab_search = 2131230916;
			
			public const int b_text_articul = 2131230917;
			
			public const int b_text_barcode = 2131230918;
			
			public const int b_text_search = 2131230919;
			
			public const int back = 2131230920;
			
			public const int back_1 = 2131230921;
			
			public const int back_2 = 2131230922;
			
			public const int back_3 = 2131230923;
			
			public const int back_4 = 2131230924;
			
			public const int back_5 = 2131230925;
			
			public const int back_6 = 2131230926;
			
			public const int basket = 2131230927;
			
			public const int bg_acessor = 2131230928;
			
			public const int blue = 2131230929;
			
			public const int btn_acessor = 2131230930;
			
			public const int btn_blue = 2131230931;
			
			public const int btn_checkbox_checked_mtrl = 2131230932;
			
			public const int btn_checkbox_checked_to_unchecked_mtrl_animation = 2131230933;
			
			public const int btn_checkbox_unchecked_mtrl = 2131230934;
			
			public const int btn_checkbox_unchecked_to_checked_mtrl_animation = 2131230935;
			
			public const int btn_radio_off_mtrl = 2131230936;
			
			public const int btn_radio_off_to_on_mtrl_animation = 2131230937;
			
			public const int btn_radio_on_mtrl = 2131230938;
			
			public const int btn_radio_on_to_off_mtrl_animation = 2131230939;
			
			public const int btn_rose = 2131230940;
			
			public const int call_off = 2131230941;
			
			public const int cancel = 2131230942;
			
			public const int cap_add = 2131230943;
			
			public const int cap_back = 2131230944;
			
			public const int cap_basket = 2131230945;
			
			public const int cap_calendar = 2131230946;
			
			public const int cap_calendar2 = 2131230947;
			
			public const int cap_change = 2131230948;
			
			public const int cap_close = 2131230949;
			
			public const int cap_cupon = 2131230950;
			
			public const int cap_exit = 2131230951;
			
			public const int cap_filter = 2131230952;
			
			public const int cap_filter2 = 2131230953;
			
			public const int cap_list = 2131230954;
			
			public const int cap_map = 2131230955;
			
			public const int cap_next = 2131230956;
			
			public const int cap_ok = 2131230957;
			
			public const int cap_plane = 2131230958;
			
			public const int cap_recicle = 2131230959;
			
			public const int cap_send = 2131230960;
			
			public const int cap_speech = 2131230961;
			
			public const int cap_speechoff = 2131230962;
			
			public const int car = 2131230963;
			
			public const int changemenu = 2131230964;
			
			public const int check_off = 2131230965;
			
			public const int check_on = 2131230966;
			
			public const int circle_blue = 2131230967;
			
			public const int circle_orange = 2131230968;
			
			public const int cle_acessor = 2131230969;
			
			public const int cle_car = 2131230970;
			
			public const int cle_office = 2131230971;
			
			public const int cle_order = 2131230972;
			
			public const int cle_partno = 2131230973;
			
			public const int cle_prod = 2131230974;
			
			public const int cle_profil = 2131230975;
			
			public const int cle_register = 2131230976;
			
			public const int clear = 2131230977;
			
			public const int clp_copy = 2131230978;
			
			public const int collapse = 2131230979;
			
			public const int common_full_open_on_phone = 2131230980;
			
			public const int common_google_signin_btn_icon_dark = 2131230981;
			
			public const int common_google_signin_btn_icon_dark_focused = 2131230982;
			
			public const int common_google_signin_btn_icon_dark_normal = 2131230983;
			
			public const int common_google_signin_btn_icon_dark_normal_background = 2131230984;
			
			public const int common_google_signin_btn_icon_disabled = 2131230985;
			
			public const int common_google_signin_btn_icon_light = 2131230986;
			
			public const int common_google_signin_btn_icon_light_focused = 2131230987;
			
			public const int common_google_signin_btn_icon_light_normal = 2131230988;
			
			public const int common_google_signin_btn_icon_light_normal_background = 2131230989;
			
			public const int common_google_signin_btn_text_dark = 2131230990;
			
			public const int common_google_signin_btn_text_dark_focused = 2131230991;
			
			public const int common_google_signin_btn_text_dark_normal = 2131230992;
			
			public const int common_google_signin_btn_text_dark_normal_background = 2131230993;
			
			public const int common_google_signin_btn_text_disabled = 2131230994;
			
			public const int common_google_signin_btn_text_light = 2131230995;
			
			public const int common_google_signin_btn_text_light_focused = 2131230996;
			
			public const int common_google_signin_btn_text_light_normal = 2131230997;
			
			public const int common_google_signin_btn_text_light_normal_background = 2131230998;
			
			public const int cupon = 2131230999;
			
			public const int d_start_pic2 = 2131231000;
			
			public const int d_start_pic3 = 2131231001;
			
			public const int d_start_pic4 = 2131231002;
			
			public const int dark = 2131231003;
			
			public const int dark1 = 2131231004;
			
			public const int dark2 = 2131231005;
			
			public const int design_bottom_navigation_item_background = 2131231006;
			
			public const int design_fab_background = 2131231007;
			
			public const int design_ic_visibility = 2131231008;
			
			public const int design_ic_visibility_off = 2131231009;
			
			public const int design_password_eye = 2131231010;
			
			public const int design_snackbar_background = 2131231011;
			
			public const int detail = 2131231012;
			
			public const int discount = 2131231013;
			
			public const int down = 2131231014;
			
			public const int down2 = 2131231015;
			
			public const int expand = 2131231016;
			
			public const int fingerprint_dialog_error = 2131231017;
			
			public const int fingerprint_dialog_fp_icon = 2131231018;
			
			public const int folder = 2131231019;
			
			public const int g_btn_blue = 2131231020;
			
			public const int g_start_pic2 = 2131231021;
			
			public const int g_start_pic3 = 2131231022;
			
			public const int g_start_pic4 = 2131231023;
			
			public const int g_text_articul = 2131231024;
			
			public const int g_text_barcode = 2131231025;
			
			public const int g_text_search = 2131231026;
			
			public const int googleg_disabled_color_18 = 2131231027;
			
			public const int googleg_standard_color_18 = 2131231028;
			
			public const int grid_add = 2131231029;
			
			public const int grid_back = 2131231030;
			
			public const int grid_next = 2131231031;
			
			public const int grid_remove = 2131231032;
			
			public const int hand1 = 2131231033;
			
			public const int hand2 = 2131231034;
			
			public const int help = 2131231035;
			
			public const int home = 2131231036;
			
			public const int ic_mtrl_chip_checked_black = 2131231037;
			
			public const int ic_mtrl_chip_checked_circle = 2131231038;
			
			public const int ic_mtrl_chip_close_circle = 2131231039;
			
			public const int ico_start0 = 2131231040;
			
			public const int ico_start1 = 2131231041;
			
			public const int ico_start10 = 2131231042;
			
			public const int ico_start2 = 2131231043;
			
			public const int ico_start3 = 2131231044;
			
			public const int ico_start4 = 2131231045;
			
			public const int ico_start5 = 2131231046;
			
			public const int ico_start6 = 2131231047;
			
			public const int ico_start7 = 2131231048;
			
			public const int ico_start8 = 2131231049;
			
			public const int ico_start9 = 2131231050;
			
			public const int icon = 2131231051;
			
			public const int inbasket = 2131231052;
			
			public const int l_category = 2131231053;
			
			public const int l_search = 2131231054;
			
			public const int l_star = 2131231055;
			
			public const int launcher_foreground = 2131231056;
			
			public const int renlevex_basket_blue = 2131231057;
			
			public const int renlevex_basket_gray = 2131231058;
			
			public const int renlevex_bookmark = 2131231059;
			
			public const int renlevex_bookmark4 = 2131231060;
			
			public const int renlevex_capsearch = 2131231061;
			
			public const int renlevex_car = 2131231062;
			
			public const int renlevex_cardhor = 2131231063;
			
			public const int renlevex_cardhor_active = 2131231064;
			
			public const int renlevex_cardvert = 2131231065;
			
			public const int renlevex_cardvert_active = 2131231066;
			
			public const int renlevex_cat_acc = 2131231067;
			
			public const int renlevex_cat_origin = 2131231068;
			
			public const int renlevex_category = 2131231069;
			
			public const int renlevex_check_off = 2131231070;
			
			public const int renlevex_check_on = 2131231071;
			
			public const int renlevex_close = 2131231072;
			
			public const int renlevex_delete = 2131231073;
			
			public const int renlevex_detail = 2131231074;
			
			public const int renlevex_dial = 2131231075;
			
			public const int renlevex_dot = 2131231076;
			
			public const int renlevex_dropdown = 2131231077;
			
			public const int renlevex_forum = 2131231078;
			
			public const int renlevex_help = 2131231079;
			
			public const int renlevex_mappoint = 2131231080;
			
			public const int renlevex_message = 2131231081;
			
			public const int renlevex_minus = 2131231082;
			
			public const int renlevex_mnu_basket = 2131231083;
			
			public const int renlevex_mnu_basket_active = 2131231084;
			
			public const int renlevex_mnu_brinovo = 2131231085;
			
			public const int renlevex_mnu_brinovo_active = 2131231086;
			
			public const int renlevex_mnu_garazh = 2131231087;
			
			public const int renlevex_mnu_garazh_active = 2131231088;
			
			public const int renlevex_mnu_order = 2131231089;
			
			public const int renlevex_mnu_order_active = 2131231090;
			
			public const int renlevex_mnu_profil = 2131231091;
			
			public const int renlevex_mnu_profil_active = 2131231092;
			
			public const int renlevex_office = 2131231093;
			
			public const int renlevex_oldprice = 2131231094;
			
			public const int renlevex_pay_app = 2131231095;
			
			public const int renlevex_pay_card = 2131231096;
			
			public const int renlevex_pay_cash = 2131231097;
			
			public const int renlevex_pay_other = 2131231098;
			
			public const int renlevex_pay_sber = 2131231099;
			
			public const int renlevex_pay_sbp = 2131231100;
			
			public const int renlevex_phone = 2131231101;
			
			public const int renlevex_plus = 2131231102;
			
			public const int renlevex_popup_back = 2131231103;
			
			public const int renlevex_popup_close = 2131231104;
			
			public const int renlevex_popup_minus = 2131231105;
			
			public const int renlevex_popup_minus_disabled = 2131231106;
			
			public const int renlevex_popup_plus = 2131231107;
			
			public const int renlevex_popup_plus_disabled = 2131231108;
			
			public const int renlevex_profile = 2131231109;
			
			public const int renlevex_radio_off = 2131231110;
			
			public const int renlevex_radio_on = 2131231111;
			
			public const int renlevex_rec1 = 2131231112;
			
			public const int renlevex_rec2 = 2131231113;
			
			public const int renlevex_rec3 = 2131231114;
			
			public const int renlevex_search = 2131231115;
			
			public const int renlevex_sort = 2131231116;
			
			public const int renlevex_star_f = 2131231117;
			
			public const int renlevex_start_top1 = 2131231118;
			
			public const int renlevex_start_top1_b = 2131231119;
			
			public const int renlevex_start_top2 = 2131231120;
			
			public const int renlevex_start_top2_b = 2131231121;
			
			public const int renlevex_start_top3 = 2131231122;
			
			public const int renlevex_start_top3_b = 2131231123;
			
			public const int renlevex_start_top4 = 2131231124;
			
			public const int renlevex_start_top4_b = 2131231125;
			
			public const int renlevex_switch_off = 2131231126;
			
			public const int renlevex_switch_on = 2131231127;
			
			public const int renlevex_switch_thumb = 2131231128;
			
			public const int renlevex_time = 2131231129;
			
			public const int renlevex_warning = 2131231130;
			
			public const int renlevex_warning2 = 2131231131;
			
			public const int renlevex_whitedot = 2131231132;
			
			public const int list = 2131231133;
			
			public const int login_back = 2131231134;
			
			public const int login_go = 2131231135;
			
			public const int map = 2131231136;
			
			public const int message2 = 2131231137;
			
			public const int mnu_about = 2131231138;
			
			public const int mnu_active = 2131231139;
			
			public const int mnu_archive = 2131231140;
			
			public const int mnu_balance = 2131231141;
			
			public const int mnu_car = 2131231142;
			
			public const int mnu_character = 2131231143;
			
			public const int mnu_design = 2131231144;
			
			public const int mnu_error = 2131231145;
			
			public const int mnu_garage = 2131231146;
			
			public const int mnu_info = 2131231147;
			
			public const int mnu_renlevex = 2131231148;
			
			public const int mnu_manager = 2131231149;
			
			public const int mnu_message = 2131231150;
			
			public const int mnu_news = 2131231151;
			
			public const int mnu_office = 2131231152;
			
			public const int mnu_pass = 2131231153;
			
			public const int mnu_question = 2131231154;
			
			public const int mnu_removeprofile = 2131231155;
			
			public const int mnu_start0 = 2131231156;
			
			public const int mnu_start1 = 2131231157;
			
			public const int mnu_start10 = 2131231158;
			
			public const int mnu_start12 = 2131231159;
			
			public const int mnu_start2 = 2131231160;
			
			public const int mnu_start3 = 2131231161;
			
			public const int mnu_start4 = 2131231162;
			
			public const int mnu_start5 = 2131231163;
			
			public const int mnu_start6 = 2131231164;
			
			public const int mnu_start7 = 2131231165;
			
			public const int mnu_start8 = 2131231166;
			
			public const int mnu_start9 = 2131231167;
			
			public const int mnu_user = 2131231168;
			
			public const int mnu_warning = 2131231169;
			
			public const int mnu_workshop = 2131231170;
			
			public const int mtrl_snackbar_background = 2131231171;
			
			public const int mtrl_tabs_default_indicator = 2131231172;
			
			public const int navigation_empty_icon = 2131231173;
			
			public const int news = 2131231174;
			
			public const int next = 2131231175;
			
			public const int next2 = 2131231176;
			
			public const int next3 = 2131231177;
			
			public const int notification_action_background = 2131231178;
			
			public const int notification_bg = 2131231179;
			
			public const int notification_bg_low = 2131231180;
			
			public const int notification_bg_low_normal = 2131231181;
			
			public const int notification_bg_low_pressed = 2131231182;
			
			public const int notification_bg_normal = 2131231183;
			
			public const int notification_bg_normal_pressed = 2131231184;
			
			public const int notification_icon_background = 2131231185;
			
			public const int notification_template_icon_bg = 2131231186;
			
			public const int notification_template_icon_low_bg = 2131231187;
			
			public const int notification_tile_bg = 2131231188;
			
			public const int notify_panel_notification_icon_bg = 2131231189;
			
			public const int ok = 2131231190;
			
			public const int other = 2131231191;
			
			public const int pass_btn = 2131231192;
			
			public const int pass_empty = 2131231193;
			
			public const int pass_face = 2131231194;
			
			public const int pass_fill = 2131231195;
			
			public const int pass_touch = 2131231196;
			
			public const int pay_bank = 2131231197;
			
			public const int pay_card = 2131231198;
			
			public const int pay_cash = 2131231199;
			
			public const int pay_cashless = 2131231200;
			
			public const int pay_google = 2131231201;
			
			public const int pay_sber = 2131231202;
			
			public const int pay_sbp = 2131231203;
			
			public const int photo = 2131231204;
			
			public const int photo_gray = 2131231205;
			
			public const int pop_applic = 2131231206;
			
			public const int pop_basket = 2131231207;
			
			public const int pop_copy = 2131231208;
			
			public const int pop_image = 2131231209;
			
			public const int pop_info = 2131231210;
			
			public const int pop_office = 2131231211;
			
			public const int pop_order = 2131231212;
			
			public const int pop_photo = 2131231213;
			
			public const int pop_plane = 2131231214;
			
			public const int pop_point = 2131231215;
			
			public const int pop_price = 2131231216;
			
			public const int pop_printer = 2131231217;
			
			public const int pop_thankyou = 2131231218;
			
			public const int pop_url = 2131231219;
			
			public const int pop_warning = 2131231220;
			
			public const int pp_add = 2131231221;
			
			public const int pp_address = 2131231222;
			
			public const int pp_brinovo = 2131231223;
			
			public const int price = 2131231224;
			
			public const int qvi_answer = 2131231225;
			
			public const int qvi_ask = 2131231226;
			
			public const int qw_basket = 2131231227;
			
			public const int qw_copy = 2131231228;
			
			public const int s_renlevex_check_off = 2131231229;
			
			public const int s_renlevex_check_on = 2131231230;
			
			public const int s_text_articul = 2131231231;
			
			public const int s_text_barcode = 2131231232;
			
			public const int s_text_go = 2131231233;
			
			public const int s_text_scan = 2131231234;
			
			public const int search = 2131231235;
			
			public const int speechon = 2131231236;
			
			public const int speechtop = 2131231237;
			
			public const int splash_background = 2131231238;
			
			public const int star_e = 2131231239;
			
			public const int star_f = 2131231240;
			
			public const int star_h = 2131231241;
			
			public const int start_btn0 = 2131231242;
			
			public const int start_btn1a = 2131231243;
			
			public const int start_btn2a = 2131231244;
			
			public const int start_btn3a = 2131231245;
			
			public const int start_btn4a = 2131231246;
			
			public const int start_btn5a = 2131231247;
			
			public const int start_btn6a = 2131231248;
			
			public const int start_btn7a = 2131231249;
			
			public const int start_btn8a = 2131231250;
			
			public const int start_btn9a = 2131231251;
			
			public const int start_lab1 = 2131231252;
			
			public const int start_lab2 = 2131231253;
			
			public const int start_lab3 = 2131231254;
			
			public const int start_lab4 = 2131231255;
			
			public const int start_lab5 = 2131231256;
			
			public const int start_lab6 = 2131231257;
			
			public const int start_lab7 = 2131231258;
			
			public const int start_lab8 = 2131231259;
			
			public const int start_lab9 = 2131231260;
			
			public const int start_pic1 = 2131231261;
			
			public const int start_pic2 = 2131231262;
			
			public const int start_pic2_l = 2131231263;
			
			public const int start_pic3 = 2131231264;
			
			public const int start_pic3_l = 2131231265;
			
			public const int start_pic4 = 2131231266;
			
			public const int start_pic4_l = 2131231267;
			
			public const int start_pic5 = 2131231268;
			
			public const int start_pic6 = 2131231269;
			
			public const int start_pic7 = 2131231270;
			
			public const int start_rect = 2131231271;
			
			public const int swipeshadow = 2131231272;
			
			public const int tab_basket = 2131231273;
			
			public const int tab_catalog = 2131231274;
			
			public const int tab_order = 2131231275;
			
			public const int tab_profil = 2131231276;
			
			public const int tab_search = 2131231277;
			
			public const int text_add = 2131231278;
			
			public const int text_articul = 2131231279;
			
			public const int text_barcode = 2131231280;
			
			public const int text_go = 2131231281;
			
			public const int text_help = 2131231282;
			
			public const int text_photo = 2131231283;
			
			public const int text_scan = 2131231284;
			
			public const int text_search = 2131231285;
			
			public const int text_speech = 2131231286;
			
			public const int text_speechoff = 2131231287;
			
			public const int time = 2131231288;
			
			public const int title = 2131231289;
			
			public const int title_label = 2131231290;
			
			public const int title_main = 2131231291;
			
			public const int to_support = 2131231292;
			
			public const int to_type1 = 2131231293;
			
			public const int to_type2 = 2131231294;
			
			public const int to_type3 = 2131231295;
			
			public const int to_type4 = 2131231296;
			
			public const int tooltip_frame_dark = 2131231297;
			
			public const int tooltip_frame_light = 2131231298;
			
			public const int ucat_1 = 2131231299;
			
			public const int ucat_174 = 2131231300;
			
			public const int ucat_183 = 2131231301;
			
			public const int ucat_216 = 2131231302;
			
			public const int ucat_3 = 2131231303;
			
			public const int ucat_303 = 2131231304;
			
			public const int ucat_304 = 2131231305;
			
			public const int ucat_316 = 2131231306;
			
			public const int ucat_339 = 2131231307;
			
			public const int ucat_344 = 2131231308;
			
			public const int ucat_345 = 2131231309;
			
			public const int ucat_66 = 2131231310;
			
			public const int ucat_8 = 2131231311;
			
			public const int vin_error = 2131231312;
			
			public const int vin_line = 2131231313;
			
			public const int vin_line2 = 2131231314;
			
			public const int vin_take = 2131231315;
			
			public const int waiting = 2131231316;
			
			public const int waiting_body = 2131231317;
			
			public const int warning = 2131231318;
			
			static Drawable()
			{
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Drawable()
			{
			}
		}
	}
}
#pragma warning restore 1591
