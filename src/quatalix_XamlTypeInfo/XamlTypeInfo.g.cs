#pragma warning disable 1591

namespace QuataLix.quatalix_XamlTypeInfo
{
    using System;
    using System.Collections.Generic;
    using System.Collections;

    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCode]
    internal partial class XamlTypeInfoProvider
    {
        private string[] _typeNameTable;

        private Type[] _typeTable;

        private List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> _otherProviders;

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlTypeByType(System.Type type)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType result;
            lock (_xamlTypeCacheByType)
            {
                if (_xamlTypeCacheByType.TryGetValue(type, out result))
                {
                    return result;
                }
                int index = LookupTypeIndexByType(type);
                if (index != -1)
                {
                    result = CreateXamlType(index);
                }
                if (result is null || (result is global::QuataLix.quatalix_XamlTypeInfo.XamlUserType executionType1 && executionType1.IsReturnTypeStub && !executionType1.IsLocalType))
                {
                    global::Microsoft.UI.Xaml.Markup.IXamlType typeToGet = CheckOtherMetadataProvidersForType(type);
                    if (typeToGet != null)
                    {
                        if (typeToGet.IsConstructible || result is null)
                        {
                            result = typeToGet;
                        }
                    }
                }
                if (result != null)
                {
                    _xamlTypeCacheByName.Add(result.FullName, result);
                    _xamlTypeCacheByType.Add(result.UnderlyingType, result);
                }
            }
            return result;
        }

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlTypeByName(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return null;
            }
            global::Microsoft.UI.Xaml.Markup.IXamlType result;
            lock (_xamlTypeCacheByType)
            {
                if (_xamlTypeCacheByName.TryGetValue(typeName, out result))
                {
                    return result;
                }
                int index = LookupTypeIndexByName(typeName);
                if (index != -1)
                {
                    result = CreateXamlType(index);
                }
                if (result is null || (result is global::QuataLix.quatalix_XamlTypeInfo.XamlUserType executionType1 && executionType1.IsReturnTypeStub && !executionType1.IsLocalType))
                {
                    global::Microsoft.UI.Xaml.Markup.IXamlType typeToGet = CheckOtherMetadataProvidersForName(typeName);
                    if (typeToGet != null)
                    {
                        if (typeToGet.IsConstructible || result is null)
                        {
                            result = typeToGet;
                        }
                    }
                }
                if (result != null)
                {
                    _xamlTypeCacheByName.Add(result.FullName, result);
                    _xamlTypeCacheByType.Add(result.UnderlyingType, result);
                }
            }
            return result;
        }

        public global::Microsoft.UI.Xaml.Markup.IXamlMember GetMemberByLongName(string longMemberName)
        {
            if (string.IsNullOrEmpty(longMemberName))
            {
                return null;
            }
            global::Microsoft.UI.Xaml.Markup.IXamlMember result;
            lock (_xamlMembers)
            {
                if (_xamlMembers.TryGetValue(longMemberName, out result))
                {
                    return result;
                }
                result = CreateXamlMember(longMemberName);
                if (result != null)
                {
                    _xamlMembers.Add(longMemberName, result);
                }
            }
            return result;
        }

        private void InitTypeTables()
        {
            _typeNameTable = new string[103];
            _typeNameTable[0] = "Microsoft.UI.Xaml.Controls.XamlControlsResources";
            _typeNameTable[1] = "Microsoft.UI.Xaml.ResourceDictionary";
            _typeNameTable[2] = "Object";
            _typeNameTable[3] = "Boolean";
            _typeNameTable[4] = "Windows.UI.Color";
            _typeNameTable[5] = "System.ValueType";
            _typeNameTable[6] = "Byte";
            _typeNameTable[7] = "Microsoft.UI.Xaml.Media.AcrylicBrush";
            _typeNameTable[8] = "Microsoft.UI.Xaml.Media.XamlCompositionBrushBase";
            _typeNameTable[9] = "Double";
            _typeNameTable[10] = "System.Nullable`1<Double>";
            _typeNameTable[11] = "TimeSpan";
            _typeNameTable[12] = "Microsoft.UI.Xaml.CornerRadius";
            _typeNameTable[13] = "QuataLix.Components.AutopilotPreview";
            _typeNameTable[14] = "Microsoft.UI.Xaml.Controls.UserControl";
            _typeNameTable[15] = "QuataLix.Components.BracketLogo";
            _typeNameTable[16] = "String";
            _typeNameTable[17] = "Microsoft.UI.Xaml.Media.Brush";
            _typeNameTable[18] = "Windows.UI.Text.FontWeight";
            _typeNameTable[19] = "Microsoft.UI.Xaml.Controls.ProgressBar";
            _typeNameTable[20] = "Microsoft.UI.Xaml.Controls.Primitives.RangeBase";
            _typeNameTable[21] = "Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings";
            _typeNameTable[22] = "Microsoft.UI.Xaml.DependencyObject";
            _typeNameTable[23] = "QuataLix.Components.ComputerUseCard";
            _typeNameTable[24] = "QuataLix.Components.ComputerUseConsentDialog";
            _typeNameTable[25] = "Microsoft.UI.Xaml.Controls.ContentDialog";
            _typeNameTable[26] = "Microsoft.UI.Xaml.Controls.ContentControl";
            _typeNameTable[27] = "Microsoft.UI.Xaml.Controls.RatingControl";
            _typeNameTable[28] = "Microsoft.UI.Xaml.Controls.Control";
            _typeNameTable[29] = "Int32";
            _typeNameTable[30] = "Microsoft.UI.Xaml.Controls.RatingItemInfo";
            _typeNameTable[31] = "Microsoft.UI.Xaml.Controls.ProgressRing";
            _typeNameTable[32] = "Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings";
            _typeNameTable[33] = "QuataLix.Components.GeneralFeedbackDialog";
            _typeNameTable[34] = "QuataLix.Components.GuidedTour";
            _typeNameTable[35] = "QuataLix.Components.LannetecIcon";
            _typeNameTable[36] = "QuataLix.Components.LannetecMorph";
            _typeNameTable[37] = "Microsoft.UI.Xaml.Controls.SelectorBar";
            _typeNameTable[38] = "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.SelectorBarItem>";
            _typeNameTable[39] = "Microsoft.UI.Xaml.Controls.SelectorBarItem";
            _typeNameTable[40] = "Microsoft.UI.Xaml.Controls.ItemContainer";
            _typeNameTable[41] = "Microsoft.UI.Xaml.UIElement";
            _typeNameTable[42] = "Microsoft.UI.Xaml.Controls.IconElement";
            _typeNameTable[43] = "Microsoft.UI.Xaml.Controls.InfoBar";
            _typeNameTable[44] = "Microsoft.UI.Xaml.Controls.InfoBarSeverity";
            _typeNameTable[45] = "System.Enum";
            _typeNameTable[46] = "Microsoft.UI.Xaml.Controls.Primitives.ButtonBase";
            _typeNameTable[47] = "System.Windows.Input.ICommand";
            _typeNameTable[48] = "Microsoft.UI.Xaml.Style";
            _typeNameTable[49] = "Microsoft.UI.Xaml.DataTemplate";
            _typeNameTable[50] = "Microsoft.UI.Xaml.Controls.IconSource";
            _typeNameTable[51] = "Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings";
            _typeNameTable[52] = "QuataLix.DiagnosticReportDialog";
            _typeNameTable[53] = "QuataLix.Services.BugReportPayload";
            _typeNameTable[54] = "Microsoft.UI.Xaml.Media.MicaBackdrop";
            _typeNameTable[55] = "Microsoft.UI.Xaml.Media.SystemBackdrop";
            _typeNameTable[56] = "Microsoft.UI.Composition.SystemBackdrops.MicaKind";
            _typeNameTable[57] = "QuataLix.IntroSplash";
            _typeNameTable[58] = "QuataLix.IntroPreviewWindow";
            _typeNameTable[59] = "Microsoft.UI.Xaml.Window";
            _typeNameTable[60] = "Microsoft.UI.Xaml.Controls.TeachingTip";
            _typeNameTable[61] = "Microsoft.UI.Xaml.FrameworkElement";
            _typeNameTable[62] = "Microsoft.UI.Xaml.Controls.TeachingTipHeroContentPlacementMode";
            _typeNameTable[63] = "Microsoft.UI.Xaml.Thickness";
            _typeNameTable[64] = "Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode";
            _typeNameTable[65] = "Microsoft.UI.Xaml.Controls.TeachingTipTailVisibility";
            _typeNameTable[66] = "Microsoft.UI.Xaml.Controls.TeachingTipTemplateSettings";
            _typeNameTable[67] = "Microsoft.UI.Xaml.Controls.NavigationView";
            _typeNameTable[68] = "Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode";
            _typeNameTable[69] = "Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible";
            _typeNameTable[70] = "System.Collections.Generic.IList`1<Object>";
            _typeNameTable[71] = "Microsoft.UI.Xaml.Controls.AutoSuggestBox";
            _typeNameTable[72] = "Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode";
            _typeNameTable[73] = "Microsoft.UI.Xaml.Controls.StyleSelector";
            _typeNameTable[74] = "Microsoft.UI.Xaml.Controls.DataTemplateSelector";
            _typeNameTable[75] = "Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode";
            _typeNameTable[76] = "Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus";
            _typeNameTable[77] = "Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled";
            _typeNameTable[78] = "Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings";
            _typeNameTable[79] = "Microsoft.UI.Xaml.Controls.NavigationViewItem";
            _typeNameTable[80] = "Microsoft.UI.Xaml.Controls.NavigationViewItemBase";
            _typeNameTable[81] = "Microsoft.UI.Xaml.Controls.InfoBadge";
            _typeNameTable[82] = "Microsoft.UI.Xaml.Controls.InfoBadgeTemplateSettings";
            _typeNameTable[83] = "Microsoft.UI.Xaml.Controls.AnimatedIcon";
            _typeNameTable[84] = "Microsoft.UI.Xaml.Controls.IAnimatedVisualSource2";
            _typeNameTable[85] = "Microsoft.UI.Xaml.Controls.AnimatedVisuals.AnimatedSettingsVisualSource";
            _typeNameTable[86] = "System.Collections.Generic.IReadOnlyDictionary`2<String, Double>";
            _typeNameTable[87] = "Microsoft.UI.Xaml.Controls.Expander";
            _typeNameTable[88] = "Microsoft.UI.Xaml.Controls.ExpandDirection";
            _typeNameTable[89] = "Microsoft.UI.Xaml.Controls.ExpanderTemplateSettings";
            _typeNameTable[90] = "QuataLix.MainWindow";
            _typeNameTable[91] = "Microsoft.UI.Xaml.Controls.PersonPicture";
            _typeNameTable[92] = "Microsoft.UI.Xaml.Media.ImageSource";
            _typeNameTable[93] = "Windows.ApplicationModel.Contacts.Contact";
            _typeNameTable[94] = "Microsoft.UI.Xaml.Controls.PersonPictureTemplateSettings";
            _typeNameTable[95] = "QuataLix.SettingsPage";
            _typeNameTable[96] = "QuataLix.Services.LannetecApiService";
            _typeNameTable[97] = "Microsoft.UI.Xaml.Controls.RadioButton";
            _typeNameTable[98] = "Microsoft.UI.Xaml.Controls.Button";
            _typeNameTable[99] = "Microsoft.UI.Xaml.Controls.Primitives.ToggleButton";
            _typeNameTable[100] = "QuataLix.ThirdPartyNoticesPage";
            _typeNameTable[101] = "Microsoft.UI.Xaml.Controls.TreeViewNode";
            _typeNameTable[102] = "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>";
            _typeTable = new Type[103];
            _typeTable[0] = typeof(global::Microsoft.UI.Xaml.Controls.XamlControlsResources);
            _typeTable[1] = typeof(global::Microsoft.UI.Xaml.ResourceDictionary);
            _typeTable[2] = typeof(global::System.Object);
            _typeTable[3] = typeof(global::System.Boolean);
            _typeTable[4] = typeof(global::Windows.UI.Color);
            _typeTable[5] = typeof(global::System.ValueType);
            _typeTable[6] = typeof(global::System.Byte);
            _typeTable[7] = typeof(global::Microsoft.UI.Xaml.Media.AcrylicBrush);
            _typeTable[8] = typeof(global::Microsoft.UI.Xaml.Media.XamlCompositionBrushBase);
            _typeTable[9] = typeof(global::System.Double);
            _typeTable[10] = typeof(global::System.Nullable<double>);
            _typeTable[11] = typeof(global::System.TimeSpan);
            _typeTable[12] = typeof(global::Microsoft.UI.Xaml.CornerRadius);
            _typeTable[13] = typeof(global::QuataLix.Components.AutopilotPreview);
            _typeTable[14] = typeof(global::Microsoft.UI.Xaml.Controls.UserControl);
            _typeTable[15] = typeof(global::QuataLix.Components.BracketLogo);
            _typeTable[16] = typeof(global::System.String);
            _typeTable[17] = typeof(global::Microsoft.UI.Xaml.Media.Brush);
            _typeTable[18] = typeof(global::Windows.UI.Text.FontWeight);
            _typeTable[19] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressBar);
            _typeTable[20] = typeof(global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase);
            _typeTable[21] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings);
            _typeTable[22] = typeof(global::Microsoft.UI.Xaml.DependencyObject);
            _typeTable[23] = typeof(global::QuataLix.Components.ComputerUseCard);
            _typeTable[24] = typeof(global::QuataLix.Components.ComputerUseConsentDialog);
            _typeTable[25] = typeof(global::Microsoft.UI.Xaml.Controls.ContentDialog);
            _typeTable[26] = typeof(global::Microsoft.UI.Xaml.Controls.ContentControl);
            _typeTable[27] = typeof(global::Microsoft.UI.Xaml.Controls.RatingControl);
            _typeTable[28] = typeof(global::Microsoft.UI.Xaml.Controls.Control);
            _typeTable[29] = typeof(global::System.Int32);
            _typeTable[30] = typeof(global::Microsoft.UI.Xaml.Controls.RatingItemInfo);
            _typeTable[31] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressRing);
            _typeTable[32] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings);
            _typeTable[33] = typeof(global::QuataLix.Components.GeneralFeedbackDialog);
            _typeTable[34] = typeof(global::QuataLix.Components.GuidedTour);
            _typeTable[35] = typeof(global::QuataLix.Components.LannetecIcon);
            _typeTable[36] = typeof(global::QuataLix.Components.LannetecMorph);
            _typeTable[37] = typeof(global::Microsoft.UI.Xaml.Controls.SelectorBar);
            _typeTable[38] = typeof(global::System.Collections.Generic.IList<global::Microsoft.UI.Xaml.Controls.SelectorBarItem>);
            _typeTable[39] = typeof(global::Microsoft.UI.Xaml.Controls.SelectorBarItem);
            _typeTable[40] = typeof(global::Microsoft.UI.Xaml.Controls.ItemContainer);
            _typeTable[41] = typeof(global::Microsoft.UI.Xaml.UIElement);
            _typeTable[42] = typeof(global::Microsoft.UI.Xaml.Controls.IconElement);
            _typeTable[43] = typeof(global::Microsoft.UI.Xaml.Controls.InfoBar);
            _typeTable[44] = typeof(global::Microsoft.UI.Xaml.Controls.InfoBarSeverity);
            _typeTable[45] = typeof(global::System.Enum);
            _typeTable[46] = typeof(global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase);
            _typeTable[47] = typeof(global::System.Windows.Input.ICommand);
            _typeTable[48] = typeof(global::Microsoft.UI.Xaml.Style);
            _typeTable[49] = typeof(global::Microsoft.UI.Xaml.DataTemplate);
            _typeTable[50] = typeof(global::Microsoft.UI.Xaml.Controls.IconSource);
            _typeTable[51] = typeof(global::Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings);
            _typeTable[52] = typeof(global::QuataLix.DiagnosticReportDialog);
            _typeTable[53] = typeof(global::QuataLix.Services.BugReportPayload);
            _typeTable[54] = typeof(global::Microsoft.UI.Xaml.Media.MicaBackdrop);
            _typeTable[55] = typeof(global::Microsoft.UI.Xaml.Media.SystemBackdrop);
            _typeTable[56] = typeof(global::Microsoft.UI.Composition.SystemBackdrops.MicaKind);
            _typeTable[57] = typeof(global::QuataLix.IntroSplash);
            _typeTable[58] = typeof(global::QuataLix.IntroPreviewWindow);
            _typeTable[59] = typeof(global::Microsoft.UI.Xaml.Window);
            _typeTable[60] = typeof(global::Microsoft.UI.Xaml.Controls.TeachingTip);
            _typeTable[61] = typeof(global::Microsoft.UI.Xaml.FrameworkElement);
            _typeTable[62] = typeof(global::Microsoft.UI.Xaml.Controls.TeachingTipHeroContentPlacementMode);
            _typeTable[63] = typeof(global::Microsoft.UI.Xaml.Thickness);
            _typeTable[64] = typeof(global::Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode);
            _typeTable[65] = typeof(global::Microsoft.UI.Xaml.Controls.TeachingTipTailVisibility);
            _typeTable[66] = typeof(global::Microsoft.UI.Xaml.Controls.TeachingTipTemplateSettings);
            _typeTable[67] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationView);
            _typeTable[68] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode);
            _typeTable[69] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible);
            _typeTable[70] = typeof(global::System.Collections.Generic.IList<global::System.Object>);
            _typeTable[71] = typeof(global::Microsoft.UI.Xaml.Controls.AutoSuggestBox);
            _typeTable[72] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode);
            _typeTable[73] = typeof(global::Microsoft.UI.Xaml.Controls.StyleSelector);
            _typeTable[74] = typeof(global::Microsoft.UI.Xaml.Controls.DataTemplateSelector);
            _typeTable[75] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode);
            _typeTable[76] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus);
            _typeTable[77] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled);
            _typeTable[78] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings);
            _typeTable[79] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewItem);
            _typeTable[80] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewItemBase);
            _typeTable[81] = typeof(global::Microsoft.UI.Xaml.Controls.InfoBadge);
            _typeTable[82] = typeof(global::Microsoft.UI.Xaml.Controls.InfoBadgeTemplateSettings);
            _typeTable[83] = typeof(global::Microsoft.UI.Xaml.Controls.AnimatedIcon);
            _typeTable[84] = typeof(global::Microsoft.UI.Xaml.Controls.IAnimatedVisualSource2);
            _typeTable[85] = typeof(global::Microsoft.UI.Xaml.Controls.AnimatedVisuals.AnimatedSettingsVisualSource);
            _typeTable[86] = typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, double>);
            _typeTable[87] = typeof(global::Microsoft.UI.Xaml.Controls.Expander);
            _typeTable[88] = typeof(global::Microsoft.UI.Xaml.Controls.ExpandDirection);
            _typeTable[89] = typeof(global::Microsoft.UI.Xaml.Controls.ExpanderTemplateSettings);
            _typeTable[90] = typeof(global::QuataLix.MainWindow);
            _typeTable[91] = typeof(global::Microsoft.UI.Xaml.Controls.PersonPicture);
            _typeTable[92] = typeof(global::Microsoft.UI.Xaml.Media.ImageSource);
            _typeTable[93] = typeof(global::Windows.ApplicationModel.Contacts.Contact);
            _typeTable[94] = typeof(global::Microsoft.UI.Xaml.Controls.PersonPictureTemplateSettings);
            _typeTable[95] = typeof(global::QuataLix.SettingsPage);
            _typeTable[96] = typeof(global::QuataLix.Services.LannetecApiService);
            _typeTable[97] = typeof(global::Microsoft.UI.Xaml.Controls.RadioButton);
            _typeTable[98] = typeof(global::Microsoft.UI.Xaml.Controls.Button);
            _typeTable[99] = typeof(global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton);
            _typeTable[100] = typeof(global::QuataLix.ThirdPartyNoticesPage);
            _typeTable[101] = typeof(global::Microsoft.UI.Xaml.Controls.TreeViewNode);
            _typeTable[102] = typeof(global::System.Collections.Generic.IList<global::Microsoft.UI.Xaml.Controls.TreeViewNode>);
        }
        private int LookupTypeIndexByName(string typeName)
        {
            if (_typeNameTable is null)
            {
                InitTypeTables();
            }
            for (int i=0; i<_typeNameTable.Length; i++)
            {
                
                if (string.CompareOrdinal(_typeNameTable[i], typeName) == 0)
                {
                    return i;
                }
            }
            return -1;
        }

        private int LookupTypeIndexByType(System.Type type)
        {
            if (_typeTable is null)
            {
                InitTypeTables();
            }
            for (int i=0; i<_typeTable.Length; i++)
            {
                if (type == _typeTable[i])
                {
                    return i;
                }
            }
            return -1;
        }
        object Activate_0_XamlControlsResources() { 
            return new global::Microsoft.UI.Xaml.Controls.XamlControlsResources();
        }
        object Activate_7_AcrylicBrush() { 
            return new global::Microsoft.UI.Xaml.Media.AcrylicBrush();
        }
        object Activate_13_AutopilotPreview() { 
            return new global::QuataLix.Components.AutopilotPreview();
        }
        object Activate_15_BracketLogo() { 
            return new global::QuataLix.Components.BracketLogo();
        }
        object Activate_19_ProgressBar() { 
            return new global::Microsoft.UI.Xaml.Controls.ProgressBar();
        }
        object Activate_23_ComputerUseCard() { 
            return new global::QuataLix.Components.ComputerUseCard();
        }
        object Activate_24_ComputerUseConsentDialog() { 
            return new global::QuataLix.Components.ComputerUseConsentDialog();
        }
        object Activate_27_RatingControl() { 
            return new global::Microsoft.UI.Xaml.Controls.RatingControl();
        }
        object Activate_30_RatingItemInfo() { 
            return new global::Microsoft.UI.Xaml.Controls.RatingItemInfo();
        }
        object Activate_31_ProgressRing() { 
            return new global::Microsoft.UI.Xaml.Controls.ProgressRing();
        }
        object Activate_34_GuidedTour() { 
            return new global::QuataLix.Components.GuidedTour();
        }
        object Activate_35_LannetecIcon() { 
            return new global::QuataLix.Components.LannetecIcon();
        }
        object Activate_36_LannetecMorph() { 
            return new global::QuataLix.Components.LannetecMorph();
        }
        object Activate_37_SelectorBar() { 
            return new global::Microsoft.UI.Xaml.Controls.SelectorBar();
        }
        object Activate_39_SelectorBarItem() { 
            return new global::Microsoft.UI.Xaml.Controls.SelectorBarItem();
        }
        object Activate_40_ItemContainer() { 
            return new global::Microsoft.UI.Xaml.Controls.ItemContainer();
        }
        object Activate_43_InfoBar() { 
            return new global::Microsoft.UI.Xaml.Controls.InfoBar();
        }
        object Activate_51_InfoBarTemplateSettings() { 
            return new global::Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings();
        }
        object Activate_53_BugReportPayload() { 
            return new global::QuataLix.Services.BugReportPayload();
        }
        object Activate_54_MicaBackdrop() { 
            return new global::Microsoft.UI.Xaml.Media.MicaBackdrop();
        }
        object Activate_57_IntroSplash() { 
            return new global::QuataLix.IntroSplash();
        }
        object Activate_58_IntroPreviewWindow() { 
            return new global::QuataLix.IntroPreviewWindow();
        }
        object Activate_60_TeachingTip() { 
            return new global::Microsoft.UI.Xaml.Controls.TeachingTip();
        }
        object Activate_66_TeachingTipTemplateSettings() { 
            return new global::Microsoft.UI.Xaml.Controls.TeachingTipTemplateSettings();
        }
        object Activate_67_NavigationView() { 
            return new global::Microsoft.UI.Xaml.Controls.NavigationView();
        }
        object Activate_78_NavigationViewTemplateSettings() { 
            return new global::Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings();
        }
        object Activate_79_NavigationViewItem() { 
            return new global::Microsoft.UI.Xaml.Controls.NavigationViewItem();
        }
        object Activate_81_InfoBadge() { 
            return new global::Microsoft.UI.Xaml.Controls.InfoBadge();
        }
        object Activate_82_InfoBadgeTemplateSettings() { 
            return new global::Microsoft.UI.Xaml.Controls.InfoBadgeTemplateSettings();
        }
        object Activate_83_AnimatedIcon() { 
            return new global::Microsoft.UI.Xaml.Controls.AnimatedIcon();
        }
        object Activate_85_AnimatedSettingsVisualSource() { 
            return new global::Microsoft.UI.Xaml.Controls.AnimatedVisuals.AnimatedSettingsVisualSource();
        }
        object Activate_87_Expander() { 
            return new global::Microsoft.UI.Xaml.Controls.Expander();
        }
        object Activate_90_MainWindow() { 
            return new global::QuataLix.MainWindow();
        }
        object Activate_91_PersonPicture() { 
            return new global::Microsoft.UI.Xaml.Controls.PersonPicture();
        }
        object Activate_93_Contact() { 
            return new global::Windows.ApplicationModel.Contacts.Contact();
        }
        object Activate_95_SettingsPage() { 
            return new global::QuataLix.SettingsPage();
        }
        object Activate_96_LannetecApiService() { 
            return new global::QuataLix.Services.LannetecApiService();
        }
        object Activate_100_ThirdPartyNoticesPage() { 
            return new global::QuataLix.ThirdPartyNoticesPage();
        }
        object Activate_101_TreeViewNode() { 
            return new global::Microsoft.UI.Xaml.Controls.TreeViewNode();
        }
        void StaticInitializer_0_XamlControlsResources() { 
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.XamlControlsResources).TypeHandle);
        }

        void StaticInitializer_4_Color() { 
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Windows.UI.Color).TypeHandle);
        }

        void StaticInitializer_5_ValueType() { 
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.ValueType).TypeHandle);
        }

        void StaticInitializer_6_Byte() { 
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Byte).TypeHandle);
        }

        void StaticInitializer_7_AcrylicBrush() { 
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Media.AcrylicBrush).TypeHandle);
        }

        void StaticInitializer_10_Nullable() { 
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Nullable<double>).TypeHandle);
        }

        void StaticInitializer_11_TimeSpan() { 
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.TimeSpan).TypeHandle);
        }

        void StaticInitializer_12_CornerRadius() { 
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.CornerRadius).TypeHandle);
        }

        void StaticInitializer_13_AutopilotPreview() { 
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuataLix.Components.AutopilotPreview).TypeHandle);
        }

        void StaticInitializer_15_BracketLogo() { 
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuataLix.Components.BracketLogo).TypeHandle);
        }

        void StaticInitializer_18_FontWeight() { 
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Windows.UI.Text.FontWeight).TypeHandle);
        }

        void StaticInitializer_19_ProgressBar() { 
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressBar).TypeHandle);
        }

        void StaticInitializer_21_ProgressBarTemplateSettings() { 
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings).TypeHandle);
        }

        void StaticInitializer_23_ComputerUseCard() { 
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuataLix.Components.ComputerUseCard).TypeHandle);
        }

        void StaticInitializer_24_ComputerUseConsentDialog() { 
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuataLix.Components.ComputerUseConsentDialog).TypeHandle);
        }

        void StaticInitializer_27_RatingControl() { 
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.RatingControl).TypeHandle);
        }

        void StaticInitializer_30_RatingItemInfo() { 
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.RatingItemInfo).TypeHandle);
        }

        void StaticInitializer_31_ProgressRing() { 
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressRing).TypeHandle);
        }

        void StaticInitializer_32_ProgressRingTemplateSettings() { 
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings).TypeHandle);
        }

        void StaticInitializer_33_GeneralFeedbackDialog() { 
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuataLix.Components.GeneralFeedbackDialog).TypeHandle);
        }

        void StaticInitializer_34_GuidedTour() { 
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::QuataLix.Components.GuidedTour).TypeHandle);
        }
    }
}

#pragma warning restore 1591
