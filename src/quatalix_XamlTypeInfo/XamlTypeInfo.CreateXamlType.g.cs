using System;

namespace QuataLix.quatalix_XamlTypeInfo
{
    partial class XamlTypeInfoProvider
    {
        private Microsoft.UI.Xaml.Markup.IXamlType CreateXamlType(int typeIndex)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType = null;
            string typeName = _typeNameTable[typeIndex];
            Type type = _typeTable[typeIndex];

            switch (typeIndex)
            {
            case 0:
                {
                    XamlUserType userType0 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.ResourceDictionary"));
                    userType0.Activator = Activate_0_XamlControlsResources;
                    userType0.StaticInitializer = StaticInitializer_0_XamlControlsResources;
                    userType0.DictionaryAdd = MapAdd_0_XamlControlsResources;
                    userType0.AddMemberName("UseCompactResources");
                    xamlType = userType0;
                }
                break;

            case 1:
                {
                    XamlSystemBaseType systemType1;
                    systemType1 = new XamlSystemBaseType(typeName, type);
                    xamlType = systemType1;
                }
                break;

            case 2:
                {
                    XamlSystemBaseType systemType2;
                    systemType2 = new XamlSystemBaseType(typeName, type);
                    xamlType = systemType2;
                }
                break;

            case 3:
                {
                    XamlSystemBaseType systemType3;
                    systemType3 = new XamlSystemBaseType(typeName, type);
                    xamlType = systemType3;
                }
                break;

            case 4:
                {
                    XamlUserType userType4 = new XamlUserType(this, typeName, type, GetXamlTypeByName("System.ValueType"));
                    userType4.StaticInitializer = StaticInitializer_4_Color;
                    userType4.AddMemberName("A");
                    userType4.AddMemberName("R");
                    userType4.AddMemberName("G");
                    userType4.AddMemberName("B");
                    xamlType = userType4;
                }
                break;

            case 5:
                {
                    XamlUserType userType5 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType5.StaticInitializer = StaticInitializer_5_ValueType;
                    xamlType = userType5;
                }
                break;

            case 6:
                {
                    XamlUserType userType6 = new XamlUserType(this, typeName, type, GetXamlTypeByName("System.ValueType"));
                    userType6.StaticInitializer = StaticInitializer_6_Byte;
                    userType6.SetIsReturnTypeStub();
                    xamlType = userType6;
                }
                break;

            case 7:
                {
                    XamlUserType userType7 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Media.XamlCompositionBrushBase"));
                    userType7.Activator = Activate_7_AcrylicBrush;
                    userType7.StaticInitializer = StaticInitializer_7_AcrylicBrush;
                    userType7.AddMemberName("TintColor");
                    userType7.AddMemberName("TintOpacity");
                    userType7.AddMemberName("TintLuminosityOpacity");
                    userType7.AddMemberName("AlwaysUseFallback");
                    userType7.AddMemberName("TintTransitionDuration");
                    xamlType = userType7;
                }
                break;

            case 8:
                {
                    XamlSystemBaseType systemType8;
                    systemType8 = new XamlSystemBaseType(typeName, type);
                    xamlType = systemType8;
                }
                break;

            case 9:
                {
                    XamlSystemBaseType systemType9;
                    systemType9 = new XamlSystemBaseType(typeName, type);
                    xamlType = systemType9;
                }
                break;

            case 10:
                {
                    XamlUserType userType10 = new XamlUserType(this, typeName, type, GetXamlTypeByName("System.ValueType"));
                    userType10.SetBoxedType(GetXamlTypeByName("Double"));
                    userType10.BoxInstance = new BoxInstanceMethod(userType10.BoxType<Double>);
                    userType10.StaticInitializer = StaticInitializer_10_Nullable;
                    userType10.SetIsReturnTypeStub();
                    xamlType = userType10;
                }
                break;

            case 11:
                {
                    XamlUserType userType11 = new XamlUserType(this, typeName, type, GetXamlTypeByName("System.ValueType"));
                    userType11.StaticInitializer = StaticInitializer_11_TimeSpan;
                    userType11.SetIsReturnTypeStub();
                    xamlType = userType11;
                }
                break;

            case 12:
                {
                    XamlUserType userType12 = new XamlUserType(this, typeName, type, GetXamlTypeByName("System.ValueType"));
                    userType12.StaticInitializer = StaticInitializer_12_CornerRadius;
                    userType12.AddMemberName("TopLeft");
                    userType12.AddMemberName("TopRight");
                    userType12.AddMemberName("BottomRight");
                    userType12.AddMemberName("BottomLeft");
                    xamlType = userType12;
                }
                break;

            case 13:
                {
                    XamlUserType userType13 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType13.Activator = Activate_13_AutopilotPreview;
                    userType13.StaticInitializer = StaticInitializer_13_AutopilotPreview;
                    userType13.SetIsLocalType();
                    xamlType = userType13;
                }
                break;

            case 14:
                {
                    XamlSystemBaseType systemType14;
                    systemType14 = new XamlSystemBaseType(typeName, type);
                    xamlType = systemType14;
                }
                break;

            case 15:
                {
                    XamlUserType userType15 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType15.Activator = Activate_15_BracketLogo;
                    userType15.StaticInitializer = StaticInitializer_15_BracketLogo;
                    userType15.AddMemberName("Size");
                    userType15.AddMemberName("Text");
                    userType15.AddMemberName("Accent");
                    userType15.AddMemberName("WordmarkForeground");
                    userType15.AddMemberName("WordmarkWeight");
                    userType15.SetIsLocalType();
                    xamlType = userType15;
                }
                break;

            case 16:
                {
                    XamlSystemBaseType systemType16;
                    systemType16 = new XamlSystemBaseType(typeName, type);
                    xamlType = systemType16;
                }
                break;

            case 17:
                {
                    XamlSystemBaseType systemType17;
                    systemType17 = new XamlSystemBaseType(typeName, type);
                    xamlType = systemType17;
                }
                break;

            case 18:
                {
                    XamlUserType userType18 = new XamlUserType(this, typeName, type, GetXamlTypeByName("System.ValueType"));
                    userType18.StaticInitializer = StaticInitializer_18_FontWeight;
                    userType18.SetIsReturnTypeStub();
                    xamlType = userType18;
                }
                break;

            case 19:
                {
                    XamlUserType userType19 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Primitives.RangeBase"));
                    userType19.Activator = Activate_19_ProgressBar;
                    userType19.StaticInitializer = StaticInitializer_19_ProgressBar;
                    userType19.AddMemberName("IsIndeterminate");
                    userType19.AddMemberName("ShowError");
                    userType19.AddMemberName("ShowPaused");
                    userType19.AddMemberName("TemplateSettings");
                    xamlType = userType19;
                }
                break;

            case 20:
                {
                    XamlSystemBaseType systemType20;
                    systemType20 = new XamlSystemBaseType(typeName, type);
                    xamlType = systemType20;
                }
                break;

            case 21:
                {
                    XamlUserType userType21 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userType21.StaticInitializer = StaticInitializer_21_ProgressBarTemplateSettings;
                    userType21.SetIsReturnTypeStub();
                    xamlType = userType21;
                }
                break;

            case 22:
                {
                    XamlSystemBaseType systemType22;
                    systemType22 = new XamlSystemBaseType(typeName, type);
                    xamlType = systemType22;
                }
                break;

            case 23:
                {
                    XamlUserType userType23 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType23.Activator = Activate_23_ComputerUseCard;
                    userType23.StaticInitializer = StaticInitializer_23_ComputerUseCard;
                    userType23.AddMemberName("IsScriptRunning");
                    userType23.AddMemberName("IsWaiting");
                    userType23.SetIsLocalType();
                    xamlType = userType23;
                }
                break;

            case 24:
                {
                    XamlUserType userType24 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentDialog"));
                    userType24.Activator = Activate_24_ComputerUseConsentDialog;
                    userType24.StaticInitializer = StaticInitializer_24_ComputerUseConsentDialog;
                    userType24.SetIsLocalType();
                    xamlType = userType24;
                }
                break;

            case 25:
                {
                    XamlSystemBaseType systemType25;
                    systemType25 = new XamlSystemBaseType(typeName, type);
                    xamlType = systemType25;
                }
                break;

            case 26:
                {
                    XamlSystemBaseType systemType26;
                    systemType26 = new XamlSystemBaseType(typeName, type);
                    xamlType = systemType26;
                }
                break;

            case 27:
                {
                    XamlUserType userType27 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    userType27.Activator = Activate_27_RatingControl;
                    userType27.StaticInitializer = StaticInitializer_27_RatingControl;
                    userType27.AddMemberName("MaxRating");
                    userType27.AddMemberName("IsClearEnabled");
                    userType27.AddMemberName("Caption");
                    userType27.AddMemberName("InitialSetValue");
                    userType27.AddMemberName("IsReadOnly");
                    userType27.AddMemberName("ItemInfo");
                    userType27.AddMemberName("PlaceholderValue");
                    userType27.AddMemberName("Value");
                    xamlType = userType27;
                }
                break;

            case 28:
                {
                    XamlSystemBaseType systemType28;
                    systemType28 = new XamlSystemBaseType(typeName, type);
                    xamlType = systemType28;
                }
                break;

            case 29:
                {
                    XamlSystemBaseType systemType29;
                    systemType29 = new XamlSystemBaseType(typeName, type);
                    xamlType = systemType29;
                }
                break;

            case 30:
                {
                    XamlUserType userType30 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userType30.StaticInitializer = StaticInitializer_30_RatingItemInfo;
                    userType30.SetIsReturnTypeStub();
                    xamlType = userType30;
                }
                break;

            case 31:
                {
                    XamlUserType userType31 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    userType31.Activator = Activate_31_ProgressRing;
                    userType31.StaticInitializer = StaticInitializer_31_ProgressRing;
                    userType31.AddMemberName("IsActive");
                    userType31.AddMemberName("IsIndeterminate");
                    userType31.AddMemberName("Maximum");
                    userType31.AddMemberName("Minimum");
                    userType31.AddMemberName("TemplateSettings");
                    userType31.AddMemberName("Value");
                    xamlType = userType31;
                }
                break;

            case 32:
                {
                    XamlUserType userType32 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userType32.StaticInitializer = StaticInitializer_32_ProgressRingTemplateSettings;
                    userType32.SetIsReturnTypeStub();
                    xamlType = userType32;
                }
                break;

            case 33:
                {
                    XamlUserType userType33 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentDialog"));
                    userType33.StaticInitializer = StaticInitializer_33_GeneralFeedbackDialog;
                    userType33.AddMemberName("SubmittedAnything");
                    userType33.SetIsLocalType();
                    xamlType = userType33;
                }
                break;

            case 34:
                {
                    XamlUserType userType34 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType34.Activator = Activate_34_GuidedTour;
                    userType34.StaticInitializer = StaticInitializer_34_GuidedTour;
                    userType34.AddMemberName("IsRunning");
                    userType34.SetIsLocalType();
                    xamlType = userType34;
                }
                break;

            case 35:
                {
                    XamlUserType userType35 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType35.Activator = Activate_35_LannetecIcon;
                    userType35.StaticInitializer = StaticInitializer_35_LannetecIcon;
                    userType35.AddMemberName("Size");
                    userType35.AddMemberName("Light");
                    userType35.AddMemberName("Flat");
                    userType35.AddMemberName("Live");
                    userType35.SetIsLocalType();
                    xamlType = userType35;
                }
                break;

            case 36:
                {
                    XamlUserType userType36 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType36.Activator = Activate_36_LannetecMorph;
                    userType36.StaticInitializer = StaticInitializer_36_LannetecMorph;
                    userType36.AddMemberName("DotCount");
                    userType36.AddMemberName("Size");
                    userType36.AddMemberName("Progress");
                    userType36.AddMemberName("BracketColor");
                    userType36.AddMemberName("CoreColor");
                    userType36.AddMemberName("Live");
                    userType36.SetIsLocalType();
                    xamlType = userType36;
                }
                break;

            case 37:
                {
                    XamlUserType userType37 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    userType37.Activator = Activate_37_SelectorBar;
                    userType37.StaticInitializer = StaticInitializer_37_SelectorBar;
                    userType37.SetContentPropertyName("Microsoft.UI.Xaml.Controls.SelectorBar.Items");
                    userType37.AddMemberName("Items");
                    userType37.AddMemberName("SelectedItem");
                    xamlType = userType37;
                }
                break;

            case 38:
                {
                    XamlUserType userType38 = new XamlUserType(this, typeName, type, null);
                    userType38.StaticInitializer = StaticInitializer_38_IList;
                    userType38.CollectionAdd = VectorAdd_38_IList;
                    userType38.SetIsReturnTypeStub();
                    xamlType = userType38;
                }
                break;

            case 39:
                {
                    XamlUserType userType39 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemContainer"));
                    userType39.Activator = Activate_39_SelectorBarItem;
                    userType39.StaticInitializer = StaticInitializer_39_SelectorBarItem;
                    userType39.SetContentPropertyName("Microsoft.UI.Xaml.Controls.ItemContainer.Child");
                    userType39.AddMemberName("Text");
                    userType39.AddMemberName("Icon");
                    xamlType = userType39;
                }
                break;

            case 40:
                {
                    XamlUserType userType40 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    userType40.Activator = Activate_40_ItemContainer;
                    userType40.StaticInitializer = StaticInitializer_40_ItemContainer;
                    userType40.SetContentPropertyName("Microsoft.UI.Xaml.Controls.ItemContainer.Child");
                    userType40.AddMemberName("Child");
                    userType40.AddMemberName("IsSelected");
                    xamlType = userType40;
                }
                break;

            case 41:
                {
                    XamlSystemBaseType systemType41;
                    systemType41 = new XamlSystemBaseType(typeName, type);
                    xamlType = systemType41;
                }
                break;

            case 42:
                {
                    XamlSystemBaseType systemType42;
                    systemType42 = new XamlSystemBaseType(typeName, type);
                    xamlType = systemType42;
                }
                break;

            case 43:
                {
                    XamlUserType userType43 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    userType43.Activator = Activate_43_InfoBar;
                    userType43.StaticInitializer = StaticInitializer_43_InfoBar;
                    userType43.SetContentPropertyName("Microsoft.UI.Xaml.Controls.InfoBar.Content");
                    userType43.AddMemberName("Content");
                    userType43.AddMemberName("IsOpen");
                    userType43.AddMemberName("IsClosable");
                    userType43.AddMemberName("Severity");
                    userType43.AddMemberName("IsIconVisible");
                    userType43.AddMemberName("Message");
                    userType43.AddMemberName("ActionButton");
                    userType43.AddMemberName("CloseButtonCommand");
                    userType43.AddMemberName("CloseButtonCommandParameter");
                    userType43.AddMemberName("CloseButtonStyle");
                    userType43.AddMemberName("ContentTemplate");
                    userType43.AddMemberName("IconSource");
                    userType43.AddMemberName("TemplateSettings");
                    userType43.AddMemberName("Title");
                    xamlType = userType43;
                }
                break;

            case 44:
                {
                    XamlUserType userType44 = new XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType44.StaticInitializer = StaticInitializer_44_InfoBarSeverity;
                    userType44.AddEnumValue("Informational", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Informational);
                    userType44.AddEnumValue("Success", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success);
                    userType44.AddEnumValue("Warning", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning);
                    userType44.AddEnumValue("Error", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error);
                    xamlType = userType44;
                }
                break;

            case 45:
                {
                    XamlUserType userType45 = new XamlUserType(this, typeName, type, GetXamlTypeByName("System.ValueType"));
                    userType45.StaticInitializer = StaticInitializer_45_Enum;
                    xamlType = userType45;
                }
                break;

            case 46:
                {
                    XamlSystemBaseType systemType46;
                    systemType46 = new XamlSystemBaseType(typeName, type);
                    xamlType = systemType46;
                }
                break;

            case 47:
                {
                    XamlUserType userType47 = new XamlUserType(this, typeName, type, null);
                    userType47.StaticInitializer = StaticInitializer_47_ICommand;
                    userType47.SetIsReturnTypeStub();
                    xamlType = userType47;
                }
                break;

            case 48:
                {
                    XamlSystemBaseType systemType48;
                    systemType48 = new XamlSystemBaseType(typeName, type);
                    xamlType = systemType48;
                }
                break;

            case 49:
                {
                    XamlSystemBaseType systemType49;
                    systemType49 = new XamlSystemBaseType(typeName, type);
                    xamlType = systemType49;
                }
                break;

            case 50:
                {
                    XamlSystemBaseType systemType50;
                    systemType50 = new XamlSystemBaseType(typeName, type);
                    xamlType = systemType50;
                }
                break;

            case 51:
                {
                    XamlUserType userType51 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userType51.StaticInitializer = StaticInitializer_51_InfoBarTemplateSettings;
                    userType51.SetIsReturnTypeStub();
                    xamlType = userType51;
                }
                break;

            case 52:
                {
                    XamlUserType userType52 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentDialog"));
                    userType52.StaticInitializer = StaticInitializer_52_DiagnosticReportDialog;
                    userType52.AddMemberName("Payload");
                    userType52.SetIsLocalType();
                    xamlType = userType52;
                }
                break;

            case 53:
                {
                    XamlUserType userType53 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType53.StaticInitializer = StaticInitializer_53_BugReportPayload;
                    userType53.SetIsReturnTypeStub();
                    userType53.SetIsLocalType();
                    xamlType = userType53;
                }
                break;

            case 54:
                {
                    XamlUserType userType54 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Media.SystemBackdrop"));
                    userType54.Activator = Activate_54_MicaBackdrop;
                    userType54.StaticInitializer = StaticInitializer_54_MicaBackdrop;
                    userType54.AddMemberName("Kind");
                    xamlType = userType54;
                }
                break;

            case 55:
                {
                    XamlSystemBaseType systemType55;
                    systemType55 = new XamlSystemBaseType(typeName, type);
                    xamlType = systemType55;
                }
                break;

            case 56:
                {
                    XamlUserType userType56 = new XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType56.StaticInitializer = StaticInitializer_56_MicaKind;
                    userType56.AddEnumValue("Base", global::Microsoft.UI.Composition.SystemBackdrops.MicaKind.Base);
                    userType56.AddEnumValue("BaseAlt", global::Microsoft.UI.Composition.SystemBackdrops.MicaKind.BaseAlt);
                    xamlType = userType56;
                }
                break;

            case 57:
                {
                    XamlUserType userType57 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType57.Activator = Activate_57_IntroSplash;
                    userType57.StaticInitializer = StaticInitializer_57_IntroSplash;
                    userType57.AddMemberName("LogoElement");
                    userType57.SetIsLocalType();
                    xamlType = userType57;
                }
                break;

            case 58:
                {
                    XamlUserType userType58 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                    userType58.Activator = Activate_58_IntroPreviewWindow;
                    userType58.StaticInitializer = StaticInitializer_58_IntroPreviewWindow;
                    userType58.SetIsLocalType();
                    xamlType = userType58;
                }
                break;

            case 59:
                {
                    XamlSystemBaseType systemType59;
                    systemType59 = new XamlSystemBaseType(typeName, type);
                    xamlType = systemType59;
                }
                break;

            case 60:
                {
                    XamlUserType userType60 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));
                    userType60.Activator = Activate_60_TeachingTip;
                    userType60.StaticInitializer = StaticInitializer_60_TeachingTip;
                    userType60.AddMemberName("Target");
                    userType60.AddMemberName("Title");
                    userType60.AddMemberName("IsLightDismissEnabled");
                    userType60.AddMemberName("IconSource");
                    userType60.AddMemberName("ActionButtonCommand");
                    userType60.AddMemberName("ActionButtonCommandParameter");
                    userType60.AddMemberName("ActionButtonContent");
                    userType60.AddMemberName("ActionButtonStyle");
                    userType60.AddMemberName("CloseButtonCommand");
                    userType60.AddMemberName("CloseButtonCommandParameter");
                    userType60.AddMemberName("CloseButtonContent");
                    userType60.AddMemberName("CloseButtonStyle");
                    userType60.AddMemberName("HeroContent");
                    userType60.AddMemberName("HeroContentPlacement");
                    userType60.AddMemberName("IsOpen");
                    userType60.AddMemberName("PlacementMargin");
                    userType60.AddMemberName("PreferredPlacement");
                    userType60.AddMemberName("ShouldConstrainToRootBounds");
                    userType60.AddMemberName("Subtitle");
                    userType60.AddMemberName("TailVisibility");
                    userType60.AddMemberName("TemplateSettings");
                    xamlType = userType60;
                }
                break;

            case 61:
                {
                    XamlSystemBaseType systemType61;
                    systemType61 = new XamlSystemBaseType(typeName, type);
                    xamlType = systemType61;
                }
                break;

            case 62:
                {
                    XamlUserType userType62 = new XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType62.StaticInitializer = StaticInitializer_62_TeachingTipHeroContentPlacementMode;
                    userType62.AddEnumValue("Auto", global::Microsoft.UI.Xaml.Controls.TeachingTipHeroContentPlacementMode.Auto);
                    userType62.AddEnumValue("Top", global::Microsoft.UI.Xaml.Controls.TeachingTipHeroContentPlacementMode.Top);
                    userType62.AddEnumValue("Bottom", global::Microsoft.UI.Xaml.Controls.TeachingTipHeroContentPlacementMode.Bottom);
                    xamlType = userType62;
                }
                break;

            case 63:
                {
                    XamlUserType userType63 = new XamlUserType(this, typeName, type, GetXamlTypeByName("System.ValueType"));
                    userType63.StaticInitializer = StaticInitializer_63_Thickness;
                    userType63.SetIsReturnTypeStub();
                    xamlType = userType63;
                }
                break;

            case 64:
                {
                    XamlUserType userType64 = new XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType64.StaticInitializer = StaticInitializer_64_TeachingTipPlacementMode;
                    userType64.AddEnumValue("Auto", global::Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode.Auto);
                    userType64.AddEnumValue("Top", global::Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode.Top);
                    userType64.AddEnumValue("Bottom", global::Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode.Bottom);
                    userType64.AddEnumValue("Left", global::Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode.Left);
                    userType64.AddEnumValue("Right", global::Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode.Right);
                    userType64.AddEnumValue("TopRight", global::Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode.TopRight);
                    userType64.AddEnumValue("TopLeft", global::Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode.TopLeft);
                    userType64.AddEnumValue("BottomRight", global::Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode.BottomRight);
                    userType64.AddEnumValue("BottomLeft", global::Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode.BottomLeft);
                    userType64.AddEnumValue("LeftTop", global::Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode.LeftTop);
                    userType64.AddEnumValue("LeftBottom", global::Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode.LeftBottom);
                    userType64.AddEnumValue("RightTop", global::Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode.RightTop);
                    userType64.AddEnumValue("RightBottom", global::Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode.RightBottom);
                    userType64.AddEnumValue("Center", global::Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode.Center);
                    xamlType = userType64;
                }
                break;

            case 65:
                {
                    XamlUserType userType65 = new XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType65.StaticInitializer = StaticInitializer_65_TeachingTipTailVisibility;
                    userType65.AddEnumValue("Auto", global::Microsoft.UI.Xaml.Controls.TeachingTipTailVisibility.Auto);
                    userType65.AddEnumValue("Visible", global::Microsoft.UI.Xaml.Controls.TeachingTipTailVisibility.Visible);
                    userType65.AddEnumValue("Collapsed", global::Microsoft.UI.Xaml.Controls.TeachingTipTailVisibility.Collapsed);
                    xamlType = userType65;
                }
                break;

            case 66:
                {
                    XamlUserType userType66 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userType66.StaticInitializer = StaticInitializer_66_TeachingTipTemplateSettings;
                    userType66.SetIsReturnTypeStub();
                    xamlType = userType66;
                }
                break;

            case 67:
                {
                    XamlUserType userType67 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));
                    userType67.Activator = Activate_67_NavigationView;
                    userType67.StaticInitializer = StaticInitializer_67_NavigationView;
                    userType67.AddMemberName("PaneDisplayMode");
                    userType67.AddMemberName("IsBackButtonVisible");
                    userType67.AddMemberName("IsSettingsVisible");
                    userType67.AddMemberName("IsPaneToggleButtonVisible");
                    userType67.AddMemberName("IsPaneOpen");
                    userType67.AddMemberName("OpenPaneLength");
                    userType67.AddMemberName("CompactPaneLength");
                    userType67.AddMemberName("CompactModeThresholdWidth");
                    userType67.AddMemberName("MenuItems");
                    userType67.AddMemberName("MenuItemContainerStyle");
                    userType67.AddMemberName("FooterMenuItems");
                    userType67.AddMemberName("AlwaysShowHeader");
                    userType67.AddMemberName("AutoSuggestBox");
                    userType67.AddMemberName("ContentOverlay");
                    userType67.AddMemberName("DisplayMode");
                    userType67.AddMemberName("ExpandedModeThresholdWidth");
                    userType67.AddMemberName("FooterMenuItemsSource");
                    userType67.AddMemberName("Header");
                    userType67.AddMemberName("HeaderTemplate");
                    userType67.AddMemberName("IsBackEnabled");
                    userType67.AddMemberName("IsPaneVisible");
                    userType67.AddMemberName("IsTitleBarAutoPaddingEnabled");
                    userType67.AddMemberName("MenuItemContainerStyleSelector");
                    userType67.AddMemberName("MenuItemTemplate");
                    userType67.AddMemberName("MenuItemTemplateSelector");
                    userType67.AddMemberName("MenuItemsSource");
                    userType67.AddMemberName("OverflowLabelMode");
                    userType67.AddMemberName("PaneCustomContent");
                    userType67.AddMemberName("PaneFooter");
                    userType67.AddMemberName("PaneHeader");
                    userType67.AddMemberName("PaneTitle");
                    userType67.AddMemberName("PaneToggleButtonStyle");
                    userType67.AddMemberName("SelectedItem");
                    userType67.AddMemberName("SelectionFollowsFocus");
                    userType67.AddMemberName("SettingsItem");
                    userType67.AddMemberName("ShoulderNavigationEnabled");
                    userType67.AddMemberName("TemplateSettings");
                    xamlType = userType67;
                }
                break;

            case 68:
                {
                    XamlUserType userType68 = new XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType68.StaticInitializer = StaticInitializer_68_NavigationViewPaneDisplayMode;
                    userType68.AddEnumValue("Auto", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.Auto);
                    userType68.AddEnumValue("Left", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.Left);
                    userType68.AddEnumValue("Top", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.Top);
                    userType68.AddEnumValue("LeftCompact", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.LeftCompact);
                    userType68.AddEnumValue("LeftMinimal", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.LeftMinimal);
                    xamlType = userType68;
                }
                break;

            case 69:
                {
                    XamlUserType userType69 = new XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType69.StaticInitializer = StaticInitializer_69_NavigationViewBackButtonVisible;
                    userType69.AddEnumValue("Collapsed", global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible.Collapsed);
                    userType69.AddEnumValue("Visible", global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible.Visible);
                    userType69.AddEnumValue("Auto", global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible.Auto);
                    xamlType = userType69;
                }
                break;

            case 70:
                {
                    XamlUserType userType70 = new XamlUserType(this, typeName, type, null);
                    userType70.StaticInitializer = StaticInitializer_70_IList;
                    userType70.CollectionAdd = VectorAdd_70_IList;
                    userType70.SetIsReturnTypeStub();
                    xamlType = userType70;
                }
                break;

            case 71:
                {
                    XamlSystemBaseType systemType71;
                    systemType71 = new XamlSystemBaseType(typeName, type);
                    xamlType = systemType71;
                }
                break;

            case 72:
                {
                    XamlUserType userType72 = new XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType72.StaticInitializer = StaticInitializer_72_NavigationViewDisplayMode;
                    userType72.AddEnumValue("Minimal", global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode.Minimal);
                    userType72.AddEnumValue("Compact", global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode.Compact);
                    userType72.AddEnumValue("Expanded", global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode.Expanded);
                    xamlType = userType72;
                }
                break;

            case 73:
                {
                    XamlSystemBaseType systemType73;
                    systemType73 = new XamlSystemBaseType(typeName, type);
                    xamlType = systemType73;
                }
                break;

            case 74:
                {
                    XamlSystemBaseType systemType74;
                    systemType74 = new XamlSystemBaseType(typeName, type);
                    xamlType = systemType74;
                }
                break;

            case 75:
                {
                    XamlUserType userType75 = new XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType75.StaticInitializer = StaticInitializer_75_NavigationViewOverflowLabelMode;
                    userType75.AddEnumValue("MoreLabel", global::Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode.MoreLabel);
                    userType75.AddEnumValue("NoLabel", global::Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode.NoLabel);
                    xamlType = userType75;
                }
                break;

            case 76:
                {
                    XamlUserType userType76 = new XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType76.StaticInitializer = StaticInitializer_76_NavigationViewSelectionFollowsFocus;
                    userType76.AddEnumValue("Disabled", global::Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus.Disabled);
                    userType76.AddEnumValue("Enabled", global::Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus.Enabled);
                    xamlType = userType76;
                }
                break;

            case 77:
                {
                    XamlUserType userType77 = new XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType77.StaticInitializer = StaticInitializer_77_NavigationViewShoulderNavigationEnabled;
                    userType77.AddEnumValue("WhenSelectionFollowsFocus", global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled.WhenSelectionFollowsFocus);
                    userType77.AddEnumValue("Always", global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled.Always);
                    userType77.AddEnumValue("Never", global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled.Never);
                    xamlType = userType77;
                }
                break;

            case 78:
                {
                    XamlUserType userType78 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userType78.StaticInitializer = StaticInitializer_78_NavigationViewTemplateSettings;
                    userType78.SetIsReturnTypeStub();
                    xamlType = userType78;
                }
                break;

            case 79:
                {
                    XamlUserType userType79 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItemBase"));
                    userType79.Activator = Activate_79_NavigationViewItem;
                    userType79.StaticInitializer = StaticInitializer_79_NavigationViewItem;
                    userType79.AddMemberName("SelectsOnInvoked");
                    userType79.AddMemberName("Icon");
                    userType79.AddMemberName("InfoBadge");
                    userType79.AddMemberName("CompactPaneLength");
                    userType79.AddMemberName("HasUnrealizedChildren");
                    userType79.AddMemberName("IsChildSelected");
                    userType79.AddMemberName("IsExpanded");
                    userType79.AddMemberName("MenuItems");
                    userType79.AddMemberName("MenuItemsSource");
                    xamlType = userType79;
                }
                break;

            case 80:
                {
                    XamlUserType userType80 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));
                    userType80.StaticInitializer = StaticInitializer_80_NavigationViewItemBase;
                    userType80.AddMemberName("IsSelected");
                    xamlType = userType80;
                }
                break;

            case 81:
                {
                    XamlUserType userType81 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    userType81.Activator = Activate_81_InfoBadge;
                    userType81.StaticInitializer = StaticInitializer_81_InfoBadge;
                    userType81.AddMemberName("IconSource");
                    userType81.AddMemberName("TemplateSettings");
                    userType81.AddMemberName("Value");
                    xamlType = userType81;
                }
                break;

            case 82:
                {
                    XamlUserType userType82 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userType82.StaticInitializer = StaticInitializer_82_InfoBadgeTemplateSettings;
                    userType82.SetIsReturnTypeStub();
                    xamlType = userType82;
                }
                break;

            case 83:
                {
                    XamlUserType userType83 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.IconElement"));
                    userType83.Activator = Activate_83_AnimatedIcon;
                    userType83.StaticInitializer = StaticInitializer_83_AnimatedIcon;
                    userType83.SetContentPropertyName("Microsoft.UI.Xaml.Controls.AnimatedIcon.Source");
                    userType83.AddMemberName("Source");
                    userType83.AddMemberName("FallbackIconSource");
                    userType83.AddMemberName("MirroredWhenRightToLeft");
                    userType83.AddMemberName("State");
                    xamlType = userType83;
                }
                break;

            case 84:
                {
                    XamlUserType userType84 = new XamlUserType(this, typeName, type, null);
                    userType84.StaticInitializer = StaticInitializer_84_IAnimatedVisualSource2;
                    userType84.SetIsReturnTypeStub();
                    xamlType = userType84;
                }
                break;

            case 85:
                {
                    XamlUserType userType85 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType85.Activator = Activate_85_AnimatedSettingsVisualSource;
                    userType85.StaticInitializer = StaticInitializer_85_AnimatedSettingsVisualSource;
                    userType85.AddMemberName("Markers");
                    xamlType = userType85;
                }
                break;

            case 86:
                {
                    XamlUserType userType86 = new XamlUserType(this, typeName, type, null);
                    userType86.StaticInitializer = StaticInitializer_86_IReadOnlyDictionary;
                    userType86.SetIsReturnTypeStub();
                    xamlType = userType86;
                }
                break;

            case 87:
                {
                    XamlUserType userType87 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));
                    userType87.Activator = Activate_87_Expander;
                    userType87.StaticInitializer = StaticInitializer_87_Expander;
                    userType87.AddMemberName("IsExpanded");
                    userType87.AddMemberName("Header");
                    userType87.AddMemberName("ExpandDirection");
                    userType87.AddMemberName("HeaderTemplate");
                    userType87.AddMemberName("HeaderTemplateSelector");
                    userType87.AddMemberName("TemplateSettings");
                    xamlType = userType87;
                }
                break;

            case 88:
                {
                    XamlUserType userType88 = new XamlUserType(this, typeName, type, GetXamlTypeByName("System.Enum"));
                    userType88.StaticInitializer = StaticInitializer_88_ExpandDirection;
                    userType88.AddEnumValue("Down", global::Microsoft.UI.Xaml.Controls.ExpandDirection.Down);
                    userType88.AddEnumValue("Up", global::Microsoft.UI.Xaml.Controls.ExpandDirection.Up);
                    xamlType = userType88;
                }
                break;

            case 89:
                {
                    XamlUserType userType89 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userType89.StaticInitializer = StaticInitializer_89_ExpanderTemplateSettings;
                    userType89.SetIsReturnTypeStub();
                    xamlType = userType89;
                }
                break;

            case 90:
                {
                    XamlUserType userType90 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                    userType90.Activator = Activate_90_MainWindow;
                    userType90.StaticInitializer = StaticInitializer_90_MainWindow;
                    userType90.SetIsLocalType();
                    xamlType = userType90;
                }
                break;

            case 91:
                {
                    XamlUserType userType91 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    userType91.Activator = Activate_91_PersonPicture;
                    userType91.StaticInitializer = StaticInitializer_91_PersonPicture;
                    userType91.AddMemberName("Initials");
                    userType91.AddMemberName("BadgeGlyph");
                    userType91.AddMemberName("BadgeImageSource");
                    userType91.AddMemberName("BadgeNumber");
                    userType91.AddMemberName("BadgeText");
                    userType91.AddMemberName("Contact");
                    userType91.AddMemberName("DisplayName");
                    userType91.AddMemberName("IsGroup");
                    userType91.AddMemberName("PreferSmallImage");
                    userType91.AddMemberName("ProfilePicture");
                    userType91.AddMemberName("TemplateSettings");
                    xamlType = userType91;
                }
                break;

            case 92:
                {
                    XamlSystemBaseType systemType92;
                    systemType92 = new XamlSystemBaseType(typeName, type);
                    xamlType = systemType92;
                }
                break;

            case 93:
                {
                    XamlUserType userType93 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType93.StaticInitializer = StaticInitializer_93_Contact;
                    userType93.SetIsReturnTypeStub();
                    xamlType = userType93;
                }
                break;

            case 94:
                {
                    XamlUserType userType94 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userType94.StaticInitializer = StaticInitializer_94_PersonPictureTemplateSettings;
                    userType94.SetIsReturnTypeStub();
                    xamlType = userType94;
                }
                break;

            case 95:
                {
                    XamlUserType userType95 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType95.Activator = Activate_95_SettingsPage;
                    userType95.StaticInitializer = StaticInitializer_95_SettingsPage;
                    userType95.AddMemberName("ApiService");
                    userType95.SetIsLocalType();
                    xamlType = userType95;
                }
                break;

            case 96:
                {
                    XamlUserType userType96 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType96.StaticInitializer = StaticInitializer_96_LannetecApiService;
                    userType96.SetIsReturnTypeStub();
                    userType96.SetIsLocalType();
                    xamlType = userType96;
                }
                break;

            case 97:
                {
                    XamlSystemBaseType systemType97;
                    systemType97 = new XamlSystemBaseType(typeName, type);
                    xamlType = systemType97;
                }
                break;

            case 98:
                {
                    XamlSystemBaseType systemType98;
                    systemType98 = new XamlSystemBaseType(typeName, type);
                    xamlType = systemType98;
                }
                break;

            case 99:
                {
                    XamlSystemBaseType systemType99;
                    systemType99 = new XamlSystemBaseType(typeName, type);
                    xamlType = systemType99;
                }
                break;

            case 100:
                {
                    XamlUserType userType100 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userType100.Activator = Activate_100_ThirdPartyNoticesPage;
                    userType100.StaticInitializer = StaticInitializer_100_ThirdPartyNoticesPage;
                    userType100.SetIsLocalType();
                    xamlType = userType100;
                }
                break;

            case 101:
                {
                    XamlUserType userType101 = new XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userType101.Activator = Activate_101_TreeViewNode;
                    userType101.StaticInitializer = StaticInitializer_101_TreeViewNode;
                    userType101.AddMemberName("Children");
                    userType101.AddMemberName("Content");
                    userType101.AddMemberName("Depth");
                    userType101.AddMemberName("HasChildren");
                    userType101.AddMemberName("HasUnrealizedChildren");
                    userType101.AddMemberName("IsExpanded");
                    userType101.AddMemberName("Parent");
                    userType101.SetIsBindable();
                    xamlType = userType101;
                }
                break;

            case 102:
                {
                    XamlUserType userType102 = new XamlUserType(this, typeName, type, null);
                    userType102.StaticInitializer = StaticInitializer_102_IList;
                    userType102.CollectionAdd = VectorAdd_102_IList;
                    userType102.SetIsReturnTypeStub();
                    xamlType = userType102;
                }
                break;
            }
            return xamlType;
        }
    }
}
