/*
 * Declares the set of user-facing texts the app reads, grouped under section comments by screen or
 * feature. Every member is a getter-only string property, so an implementing class supplies one
 * text per member, and callers that hold an IStrings reference can read texts without depending on
 * which implementation they have. Members ending in _Fmt are templates; where their numbered
 * placeholders are documented, the summaries beside them describe those placeholders. All other
 * members are plain text. The interface keeps no state and requires no particular order of reads.
 */
namespace FlashView.App.Localization;

/// <summary>
/// None of the members has a default body, so every implementing class must define all of them or
/// it will not compile. Adding a member therefore means adding it to every implementation in the
/// same change, and renaming or removing one breaks every caller that reads it. The order of
/// members here has no effect on implementations or callers.
/// </summary>
public interface IStrings
{
    // ---------- Shared ----------
    string Common_OK { get; }
    /// <summary>
    /// Common_Cancel and Common_Close are distinct members from feature-specific buttons such as
    /// Edit_Cancel, Export_Cancel and Help_Close. Nothing in the interface links them, so editing a
    /// shared text leaves those unchanged.
    /// </summary>
    string Common_Cancel { get; }
    string Common_About { get; }
    string Common_Close { get; }

    // ---------- About dialog ----------
    string About_Title { get; }
    /// <summary>
    /// Only the prefix text is a member. No member here carries the version number itself, so that
    /// number has to come from somewhere other than this interface.
    /// </summary>
    string About_VersionPrefix { get; }
    /// <summary>{0} = year</summary>
    string About_Copyright_Fmt { get; }
    string About_Disclaimer { get; }
    /// <summary>{0} = formatted license-expiry datetime.</summary>
    string About_LicenseValidUntil_Fmt { get; }

    // ---------- Confirmation ----------
    string Confirm_Title { get; }
    string Confirm_Continue { get; }
    /// <summary>
    /// Single and multiple deletion prompts are separate members, and the interface does not choose
    /// between them; the caller does. For example, a caller that uses the multiple template for
    /// three selected files would pass 3 as its placeholder value.
    /// </summary>
    string Confirm_DeleteSingle { get; }
    /// <summary>{0} = how many files</summary>
    string Confirm_DeleteMultiple_Fmt { get; }
    string Confirm_DeleteTitle { get; }
    string Confirm_DeleteButton { get; }

    /// <summary>{0} = how many edits</summary>
    string Confirm_RemoveEdits_Fmt { get; }
    string Confirm_RemoveEditsButton { get; }

    /// <summary>{0} = how many files</summary>
    string Confirm_ApplyLook_Fmt { get; }
    /// <summary>{0} = how many already carry a look</summary>
    string Confirm_ApplyLookReplaces_Fmt { get; }
    string Confirm_ApplyLookKeeps { get; }
    string Confirm_ApplyLookButton { get; }
    /// <summary>{0} = how many more files</summary>
    string Confirm_AndMore_Fmt { get; }

    /// <summary>
    /// Batch confirmation has its own title, question template, detail and apply-button text,
    /// separate from the delete and apply-look prompts above. Changing the wording of one prompt
    /// does not carry over to the others.
    /// </summary>
    string Confirm_BatchTitle { get; }
    /// <summary>{0} = how many files</summary>
    string Confirm_BatchQuestion_Fmt { get; }
    string Confirm_BatchDetail { get; }
    string Confirm_BatchApply { get; }

    // ---------- Main Window UI ----------
    string Main_Open { get; }
    /// <summary>
    /// Tooltips are separate members from the labels they accompany. A label and its tooltip can
    /// change independently, and each must exist in every implementation.
    /// </summary>
    string Main_Open_Tooltip { get; }
    string Main_RecentRoots_Tooltip { get; }
    string Main_RecentRoots_Empty { get; }
    string Main_RecentRoots_Clear { get; }
    string Main_RecentRoots_BrowseNew { get; }
    string Main_Recursive { get; }
    string Main_Recursive_Tooltip { get; }
    string Main_Depth { get; }
    string Main_Depth_Tooltip { get; }
    /// <summary>
    /// The RAW filter has one label per mode (Show, Hide, Only) and a matching tooltip for each.
    /// The interface has no notion of the current mode, so the caller picks both the label and the
    /// tooltip and has to keep them on the same mode.
    /// </summary>
    string Main_RawFilter_Show { get; }
    string Main_RawFilter_Hide { get; }
    string Main_RawFilter_Only { get; }
    string Main_RawFilter_Tooltip_Show { get; }
    string Main_RawFilter_Tooltip_Hide { get; }
    string Main_RawFilter_Tooltip_Only { get; }
    string Grid_CloudOnly_Label { get; }
    string Grid_CloudOnly_Tooltip { get; }
    string Grid_CodecMissing_Label { get; }
    string Grid_CodecMissing_Tooltip { get; }
    string Main_Folders { get; }
    string Main_Folders_Tooltip { get; }
    string Main_Grid { get; }
    string Main_Grid_Tooltip { get; }
    string Main_Loupe { get; }
    string Main_Loupe_Tooltip { get; }
    string Main_Help_Tooltip { get; }
    string Main_Settings_Tooltip { get; }
    string Main_About_Tooltip { get; }

    // ---------- Empty-state onboarding card ----------
    /// <summary>Primary button on the empty-state card.</summary>
    string Main_OpenFolderButton { get; }
    /// <summary>Secondary button that opens the user's Pictures folder.</summary>
    string Main_OpenMyPicturesButton { get; }
    /// <summary>Caption under the wordmark.</summary>
    string Main_OnboardingTagline { get; }
    /// <summary>Header above the recent-folder list.</summary>
    string Main_Empty_RecentsHeader { get; }
    /// <summary>Header above the quick-start key cheatsheet.</summary>
    string Welcome_QuickStartHeader { get; }
    /// <summary>
    /// Quick-start key texts are whole display strings, not key codes, and nothing in this
    /// interface reads the actual shortcuts. If a shortcut changes, these texts and the Help_Key*
    /// members must be updated by hand in every implementation.
    /// </summary>
    string Welcome_KeyGridLoupe { get; }
    string Welcome_KeyTree { get; }
    string Welcome_KeyHelp { get; }
    string Welcome_KeyNav { get; }
    string Welcome_KeyRate { get; }

    // ---------- Onboarding wizard ----------
    string Onboarding_Step1_Title { get; }
    string Onboarding_Step1_Body { get; }

    string Onboarding_Step2_Title { get; }
    string Onboarding_Step2_Body { get; }

    string Onboarding_Step3_Title { get; }
    string Onboarding_Step3_Body { get; }
    /// <summary>
    /// Only the third step has an Optional member beside its title and body; steps one and two have
    /// just a title and a body.
    /// </summary>
    string Onboarding_Step3_Optional { get; }

    /// <summary>Footer button: advance to the next step.</summary>
    string Onboarding_Next { get; }
    /// <summary>Footer button on the last step.</summary>
    string Onboarding_Done { get; }
    string Onboarding_Skip { get; }
    /// <summary>{0} = current step, {1} = total steps.</summary>
    string Onboarding_StepCounter_Fmt { get; }

    // ---------- Settings Window ----------
    string Settings_OnboardingHeader { get; }
    string Settings_TabDisplay { get; }
    string Settings_TabGeneral { get; }
    string Settings_FolderHeader { get; }
    string Settings_SlideshowHeader { get; }
    string Settings_MetadataHeader { get; }
    string Settings_ExifHeader { get; }
    string Settings_ExifEnabled { get; }
    string Settings_ExifEnabled_Tooltip { get; }
    /// <summary>
    /// The color-label format setting has a caption, two option texts and a tooltip, each a
    /// separate member. A third format choice would need a new option member here and in every
    /// implementation.
    /// </summary>
    string Settings_ColorLabelFormat { get; }
    string Settings_ColorLabelFormat_Lightroom { get; }
    string Settings_ColorLabelFormat_Universal { get; }
    string Settings_ColorLabelFormat_Tooltip { get; }
    /// <summary>
    /// The resolution setting offers three option texts (Standard, Performance, HiRes) plus a
    /// caption and a tooltip. The option members are plain text and carry no resolution values.
    /// </summary>
    string Settings_ThumbResolution { get; }
    string Settings_ThumbResolution_Standard { get; }
    string Settings_ThumbResolution_Performance { get; }
    string Settings_ThumbResolution_HiRes { get; }
    string Settings_ThumbResolution_Tooltip { get; }
    string Settings_RestartFTU { get; }
    string Settings_RestartFTU_Tooltip { get; }
    string Settings_RestartFTU_Confirmation { get; }

    // ---------- Main empty-state / filter ----------
    string Main_OrPressCtrlO { get; }
    string Main_NoImagesMatchFilter { get; }
    string Main_ClearFilter { get; }
    string Main_Loading { get; }
    string Main_SelectRootDialog { get; }

    // ---------- Filter Control (Multi-State Star + Color) ----------
    string Filter_Label { get; }
    string Filter_BarTooltip { get; }
    string Rate_Label { get; }
    string Rate_BarTooltip { get; }
    string Main_RateBar_Tooltip { get; }
    string Help_ToggleRatingBar { get; }

    /// <summary>
    /// Filter_AtLeast, Filter_Exact and Filter_AtMost name the comparison modes as text only. The
    /// comparison itself is not defined here, so changing a mode's text does not change how
    /// anything is matched.
    /// </summary>
    string Filter_AtLeast { get; }
    string Filter_Exact { get; }
    string Filter_AtMost { get; }
    string Filter_Unrated { get; }
    /// <summary>
    /// There is one member per star value from one to five and no zero-star member, so
    /// Filter_Unrated is the only text for the unrated case. A further star level would need a new
    /// member.
    /// </summary>
    string Filter_Star1 { get; }
    string Filter_Star2 { get; }
    string Filter_Star3 { get; }
    string Filter_Star4 { get; }
    string Filter_Star5 { get; }
    /// <summary>
    /// Five color-label texts are declared, and these members fix the set of colors that have a
    /// text. Any added color needs a new member in every implementation.
    /// </summary>
    string Filter_ColorRed { get; }
    string Filter_ColorYellow { get; }
    string Filter_ColorGreen { get; }
    string Filter_ColorBlue { get; }
    string Filter_ColorPurple { get; }

    // ---------- Keep/Reject pill ----------

    string Filter_OnlyPicks { get; }

    /// <summary>
    /// The reject tooltips cover three states (Off, Only, Hide) as separate members. Nothing here
    /// maps a state to its text; the caller does that.
    /// </summary>
    string Filter_RejectTooltip_Off { get; }
    string Filter_RejectTooltip_Only { get; }
    string Filter_RejectTooltip_Hide { get; }

    // ---------- Edited-state filter ----------

    string Filter_EditLabel { get; }
    string Filter_OriginalsLabel { get; }

    string Filter_EditTooltip_Off { get; }
    string Filter_EditTooltip_Only { get; }
    string Filter_EditTooltip_Originals { get; }

    /// <summary>
    /// A _Fmt member's type is just string, so the compiler does not check how many placeholders it
    /// expects. If these templates are passed to string.Format, an index with no matching argument
    /// throws FormatException, and a literal brace in a translation must be written doubled.
    /// </summary>
    string Filter_NameOnly_Fmt { get; }

    string Filter_NameHide_Fmt { get; }

    string Filter_NameTooltip_Only { get; }
    string Filter_NameTooltip_HideBackToOnly { get; }

    string Filter_Clear { get; }

    // ---------- RAW file type filter ----------
    string Filter_NoRaw { get; }
    string Filter_OnlyRaw { get; }

    // ---------- Date range filter ----------

    string Filter_DateTooltip { get; }

    string Filter_ExifTooltip { get; }

    string Filter_ExifCamera { get; }
    string Filter_ExifLens { get; }
    string Filter_ExifArtist { get; }
    string Filter_ExifIso { get; }
    string Filter_ExifAperture { get; }
    string Filter_ExifShutter { get; }
    string Filter_ExifFocal { get; }
    /// <summary>
    /// Filter_Clear, Filter_ExifReset and Filter_DateReset are three separate reset texts. Changing
    /// one leaves the other two as they are.
    /// </summary>
    string Filter_ExifReset { get; }

    string Filter_DateFrom { get; }
    string Filter_DateTo { get; }
    string Filter_DatePresetsLabel { get; }
    string Filter_DatePresetToday { get; }
    string Filter_DatePresetLast7 { get; }
    string Filter_DatePresetLast30 { get; }
    string Filter_DatePresetYear { get; }
    string Filter_DateReset { get; }

    // ---------- Export (batch render JPG/PNG/TIFF) ----------
    string Export_Title { get; }
    string Export_HeaderCount_Fmt { get; }
    string Export_TargetLabel { get; }
    string Export_Browse { get; }
    string Export_NameOriginal { get; }
    string Export_NamePrefix { get; }
    string Export_PrefixLabel { get; }
    string Export_ResizeCheck { get; }
    string Export_QualityLabel { get; }
    string Export_PreviewLabel { get; }
    string Export_Run { get; }
    string Export_Cancel { get; }
    string Export_SelectTargetTitle { get; }
    string Export_Tooltip { get; }
    string Export_Progress_Fmt { get; }
    string Export_Summary_Fmt { get; }
    string Export_Cancelled { get; }
    /// <summary>
    /// Section comments only group members for reading. Menu_Slideshow sits among the export
    /// members and is found by name like any other member, since its placement has no effect.
    /// </summary>
    string Menu_Slideshow { get; }
    /// <summary>
    /// Gesture members are display text only; nothing in this interface binds a key. The shortcut
    /// text shown must be kept in agreement with the real binding by hand.
    /// </summary>
    string Export_Gesture { get; }
    // ---------- Import ----------
    string Import_Title { get; }
    string Import_Header { get; }
    string Import_SourceLabel { get; }
    string Import_TargetLabel { get; }
    string Import_SelectSourceTitle { get; }
    string Import_NestYear { get; }
    string Import_NestDate { get; }
    string Import_FolderSchemeLabel { get; }
    string Import_SplitByDay { get; }
    string Import_DayStart4 { get; }
    string Import_Rename { get; }
    string Import_TokenTooltip { get; }

    string Import_DayCount_Fmt { get; }

    /// <summary>
    /// Each template validation message is its own member, one per kind of problem. Reporting a new
    /// kind of problem needs a new member here and in every implementation.
    /// </summary>
    string Import_Template_Unclosed { get; }

    string Import_Template_Empty { get; }

    string Import_Template_NoTime { get; }

    string Import_Template_Unknown { get; }

    string Import_Template_NoFileName { get; }

    string Import_Template_NoCounter { get; }
    string Import_PatternLabel { get; }
    string Import_Pattern_Empty { get; }

    string Import_Pattern_NotUnique { get; }

    string Import_Pattern_CounterWarning { get; }

    string Import_ShootName { get; }

    string Import_ShootName_Required { get; }

    string Import_Verify { get; }

    string Import_Eject { get; }
    string Import_PreviewLabel { get; }
    string Import_Run { get; }
    string Import_MenuItem { get; }
    string Import_Tooltip { get; }
    string Import_Gesture { get; }
    string Import_Progress_Fmt { get; }
    string Import_Summary_Fmt { get; }
    string Import_RetryPrompt_Fmt { get; }

    string Import_RetryFailed { get; }

    string Import_DialogTitle { get; }
    string Import_NoFiles { get; }
    string Import_FileCount_Fmt { get; }
    string Copy_Title { get; }
    string Copy_Header_Fmt { get; }
    string Copy_TargetLabel { get; }
    string Copy_Verify { get; }
    string Copy_Run { get; }
    string Copy_MenuItem { get; }
    string Copy_Progress_Fmt { get; }
    string Copy_Summary_Fmt { get; }

    // ---------- Grid file operations ----------
    string Menu_Delete { get; }
    string Delete_Gesture { get; }
    string AutoAdvance_Indicator { get; }
    string Help_FastCulling { get; }
    string Menu_FastCulling { get; }
    // ---------- Exif Panel ----------
    string Menu_ShowExif { get; }
    string Menu_Histogram { get; }
    // ---------- Compare ----------
    string Menu_Compare { get; }

    string Menu_ZoomSync { get; }
    string Menu_StickyZoom { get; }

    // ---------- Edit ----------
    string Edit_Title { get; }
    string Edit_Crop { get; }
    string Edit_CropHint { get; }
    string Edit_UndoHint { get; }
    string Edit_Straighten { get; }
    string Edit_StraightenHint { get; }
    string Edit_StraightenAngle { get; }
    string Edit_StraightenDrawHint { get; }
    string Edit_Grid { get; }
    string Edit_GridHint { get; }
    string Edit_RotateCcw { get; }
    string Edit_RotateCw { get; }
    string Edit_ExportCopy { get; }
    string Edit_Before { get; }
    string Edit_Done { get; }
    string Edit_RatioFree { get; }
    string Edit_RatioOriginal { get; }
    string Edit_RatioSwap { get; }
    string Edit_RotateFailed_Fmt { get; }
    string Edit_Apply { get; }
    string Edit_ExportSaved_Fmt { get; }
    string Edit_RecipeLoaded { get; }
    string Edit_RemoveRecipe { get; }
    string Menu_Edit { get; }
    string Menu_EditExternally_Fmt { get; }
    /// <summary>
    /// Status_HandingOver_Fmt, Status_HandedOver_Fmt and Status_HandoverFailed_Fmt are three
    /// separate templates. Nothing here orders them, so the caller decides which one applies at
    /// each point.
    /// </summary>
    string Status_HandingOver_Fmt { get; }
    string Status_HandedOver_Fmt { get; }
    string Status_HandoverFailed_Fmt { get; }
    string Status_PsdReturned_Fmt { get; }
    string Status_PsdUpdated_Fmt { get; }
    string Status_PsdBusy_Fmt { get; }
    string Status_PsdNoComposite_Fmt { get; }
    string Edit_RecipeRemoved_Fmt { get; }
    string Edit_ResetAllHint { get; }
    string Edit_Save { get; }
    string Edit_SaveHint { get; }
    string Edit_SaveMenuHint { get; }
    string Edit_Cancel { get; }
    string Edit_CancelHint { get; }
    string Edit_UnsavedQuestion { get; }
    string Edit_UnsavedDetail { get; }
    string Edit_DiscardButton { get; }
    string Edit_KeepEditingButton { get; }
    string Edit_RenderTargetOccupied_Fmt { get; }
    string Edit_ExportFailed_Fmt { get; }
    string Menu_Rotate { get; }
    string Menu_RotateCcw { get; }
    string Menu_RotateCw { get; }
    /// <summary>
    /// Batch-look outcomes use four separate templates: progress, done, done with errors, and
    /// blocked. The caller chooses among them; for example, a run that ends with failures would
    /// take the with-errors template rather than the plain done one.
    /// </summary>
    string Edit_BatchLookProgress_Fmt { get; }
    string Edit_BatchLookDone_Fmt { get; }
    string Edit_BatchLookDoneWithErrors_Fmt { get; }
    string Edit_BatchLookBlocked_Fmt { get; }
    string Edit_SaveFailed_Fmt { get; }
    string Edit_Look { get; }
    string Edit_Adjust { get; }
    string Edit_ResetLook { get; }
    string Edit_Strength { get; }
    string Edit_BwFilter { get; }
    string Edit_Nr { get; }
    string Edit_NrChroma { get; }
    string Edit_NrLuma { get; }
    string Edit_NrAuto { get; }
    /// <summary>
    /// There are three copy-look messages: copied, copied-none and copied-empty. Which situation
    /// each one covers is decided by the caller, not by this interface.
    /// </summary>
    string Edit_LookCopied { get; }
    string Edit_LookCopiedNone { get; }
    string Edit_LookCopiedEmpty { get; }
    string Edit_RawFallbackJpeg { get; }
    string Edit_LookPasted { get; }
    string Edit_PasteLook { get; }
    string Edit_Presets { get; }
    string Edit_ClipboardHint { get; }
    string Edit_CopyGesture { get; }
    string Edit_PasteGesture { get; }
    string Edit_StyleMenuHint { get; }
    string Menu_EditGroup { get; }
    string Edit_NoStylesYet { get; }
    string Edit_ApplyStyle { get; }
    string Edit_UpdateStyle { get; }
    string Edit_SaveStyleAs { get; }
    string Edit_SavePreset { get; }
    string Edit_PresetNameHint { get; }
    string Edit_DeletePreset { get; }
    string Edit_PresetSaved_Fmt { get; }
    string Edit_PresetApplied_Fmt { get; }
    string Edit_PresetDeleted_Fmt { get; }
    string Edit_LookMissing_Fmt { get; }
    string Menu_ApplyPreset { get; }
    /// <summary>
    /// Adjustment labels are one member per control. A new adjustment needs a new label member in
    /// every implementation.
    /// </summary>
    string Edit_Brightness { get; }
    string Edit_Contrast { get; }
    string Edit_Saturation { get; }
    string Edit_Warmth { get; }
    string Edit_Exposure { get; }
    string Edit_Tint { get; }
    string Edit_Highlights { get; }
    string Edit_Shadows { get; }
    string Edit_Vignette { get; }
    string Edit_Sharpen { get; }
    string Edit_Structure { get; }
    string Edit_Redact { get; }
    string Edit_RedactHint { get; }
    string Edit_RedactBlur { get; }
    string Edit_RedactBlack { get; }
    string Edit_RedactMosaic { get; }
    string Edit_RedactStrength { get; }

    // ---------- Clipboard / view / selection ----------
    string Menu_CopyImage { get; }
    string Menu_CopyPath { get; }
    string CopyImage_Gesture { get; }
    string CopyPath_Gesture { get; }
    string Menu_Fullscreen { get; }
    string Menu_SecondScreen { get; }
    string Menu_SelectAll { get; }
    string Menu_ClearSelection { get; }
    string Menu_Undo { get; }
    string SelectAll_Gesture { get; }
    string ClearSelection_Gesture { get; }
    string Undo_Gesture { get; }
    string Export_QLow { get; }
    string Export_QRecommended { get; }
    string Export_QMax { get; }

    // ---------- Help overlay ----------
    string Help_Title { get; }
    string Help_Close { get; }
    string Help_PrevNextFirstLast { get; }
    string Help_CtrlNavLayer { get; }
    string Help_EnterToggle { get; }
    /// <summary>
    /// Key-label members named Help_Key* are separate from the description members. The interface
    /// does not pair them, so any pairing of a key with its description is made by the caller.
    /// </summary>
    string Help_KeyEnter { get; }
    string Help_SetRating { get; }
    string Help_ColorLabels { get; }
    string Help_PickRejectClear { get; }
    string Help_GridView { get; }
    string Help_LoupeViewWithEsc { get; }
    string Help_FocusTree { get; }
    string Help_ToggleTree { get; }
    string Help_ToggleRecursive { get; }
    string Help_ToggleRawFilter { get; }
    string Help_DateFilter { get; }
    string Help_OpenRoot { get; }
    string Help_CopyImage { get; }
    string Help_CopyPath { get; }
    string Help_ToggleHelp { get; }
    string Help_ToggleFullscreen { get; }
    string Help_ToggleSecondaryDisplay { get; }
    string Help_CloseEsc { get; }
    string Help_MouseWheel { get; }
    string Help_CtrlClick { get; }
    string Help_ShiftClick { get; }
    string Help_SelectAll { get; }
    string Help_Deselect { get; }
    string Help_Delete { get; }
    string Help_Undo { get; }
    string Help_KeyMouseWheel { get; }
    string Help_KeyCtrlWheel { get; }
    string Help_KeyCtrlNav { get; }
    string Help_KeySingleClick { get; }
    string Help_KeyDoubleClick { get; }
    string Help_KeyCtrlF { get; }
    string Help_KeyCtrlClick { get; }
    string Help_KeyCtrlA { get; }
    string Help_KeyCtrlD { get; }
    string Help_KeyCtrlZ { get; }
    string Help_KeyCtrlO { get; }
    string Help_KeyCtrlC { get; }
    string Help_KeyCtrlShiftC { get; }
    string Help_CtrlWheel { get; }
    string Help_SingleClick { get; }
    string Help_DoubleClick { get; }
    string Help_ToggleExif { get; }
    string Help_Histogram { get; }
    string Help_Compare { get; }
    string Help_Promote { get; }
    string Help_Swap { get; }
    string Help_SwitchSide { get; }
    string Compare_Candidate { get; }
    string Compare_Reference { get; }
    string Status_CompareNeedsTwo { get; }
    string Settings_CompareHeader { get; }
    string Settings_CompareCandidateSide { get; }
    string Settings_CompareSideLeft { get; }
    string Settings_CompareSideRight { get; }
    string Settings_CompareZoomSync { get; }
    /// <summary>
    /// Help group headings are separate members from the entries shown beneath them. Which entries
    /// fall under which group is not defined here.
    /// </summary>
    string Help_Group_Navigation { get; }
    string Help_Group_View { get; }
    string Help_Group_Compare { get; }
    string Help_Group_Rating { get; }
    string Help_Group_Selection { get; }
    string Help_Group_Files { get; }
    string Help_Group_Help { get; }
    string Help_Group_Search { get; }
    string Help_Group_Mouse { get; }
    string Help_Search_OpenReopen { get; }
    string Help_Search_Navigate { get; }
    string Help_Search_Activate { get; }
    string Help_Search_Close { get; }
    string Help_Refresh { get; }

    // ---------- Exif panel fields ----------
    string Exif_Title { get; }
    string Exif_Camera { get; }
    string Exif_Lens { get; }
    string Exif_FocalLength { get; }
    string Exif_Aperture { get; }
    string Exif_Shutter { get; }
    string Exif_Iso { get; }
    string Exif_ExposureBias { get; }
    string Exif_DateTaken { get; }
    string Exif_FileDate { get; }
    string Exif_PixelSize { get; }
    string Exif_FileSize { get; }
    string Exif_Artist { get; }
    string Exif_Copyright { get; }
    string Exif_Empty { get; }

    // ---------- Settings (cache, grid, sort, folders, window, file association) ----------
    string Settings_Title { get; }
    string Settings_CacheHeader { get; }
    string Settings_CachePath { get; }
    string Settings_CacheSize { get; }
    string Settings_CacheCalculating { get; }
    string Settings_CacheClearing { get; }
    string Settings_CacheEmpty { get; }
    string Settings_ClearCache { get; }
    string Settings_CacheCleared { get; }
    string Settings_GridHeader { get; }
    string Settings_Columns { get; }
    string Settings_ColumnsAuto { get; }
    string Settings_SortBy { get; }
    string Settings_SortName { get; }
    string Settings_SortDate { get; }
    string Settings_SortRating { get; }
    string Settings_SortColor { get; }
    string Settings_SortSize { get; }
    string Settings_SortDateTaken { get; }
    string Settings_SortAsc { get; }
    string Settings_SortDesc { get; }
    string Filter_SortTooltip { get; }
    string Menu_Sort { get; }
    string Menu_Columns { get; }
    string Sort_Gesture { get; }
    string Help_Sort { get; }
    string Settings_Recursive { get; }
    string Settings_ShootDepth { get; }
    string Settings_CloudMode { get; }
    string Settings_CloudMode_Tooltip { get; }
    string Settings_CloudMode_Off { get; }
    string Settings_CloudMode_Preview { get; }
    string Settings_CloudMode_On { get; }
    string Settings_CloudPreviewCount { get; }
    string Settings_WindowHeader { get; }
    string Settings_SingleWindow { get; }
    string Settings_FileAssocHeader { get; }
    string Settings_Register { get; }
    string Settings_Unregister { get; }
    string Settings_RegisterTooltip { get; }
    string Settings_RegisterSuccess { get; }
    string Settings_RegisterFailed { get; }
    string Settings_UnregisterSuccess { get; }
    string Settings_FileAssocNote { get; }
    string Settings_SelectCacheDialog { get; }

    // ---------- Status bar ----------
    string Status_Loading_Fmt { get; }
    string Status_ImagesCached_Fmt { get; }
    string Status_Scanning_Fmt { get; }
    string Status_ImagesTimed_Fmt { get; }
    string Status_ImagesUpdated_Fmt { get; }
    /// <summary>
    /// Deletion status has single, multiple and mixed templates, and the caller picks one. For
    /// instance, a caller that reports four deleted files through the multiple template would pass
    /// 4 as its count.
    /// </summary>
    string Status_DeletedSingle_Fmt { get; }
    string Status_DeletedMultiple_Fmt { get; }
    string Status_DeletedMixed_Fmt { get; }
    string Status_Decoding { get; }
    string Status_DecodeFailed { get; }
    string Status_DecodeTimeout_Fmt { get; }
    string Status_DecodeError_Fmt { get; }
    string Status_RawNoJpeg_Fmt { get; }
    string Status_CodecMissing { get; }
    string Status_ImageCopied { get; }
    string Status_PathCopied { get; }
    string Status_ClipboardError_Fmt { get; }
    string Status_SelectedSuffix_Fmt { get; }
    string Status_BatchProgress_Fmt { get; }
    string Status_BatchProgressSimple_Fmt { get; }
    string Status_BatchResultSingle_Fmt { get; }
    string Status_BatchResultMultiple_Fmt { get; }
    string Status_Undone_Fmt { get; }
    string Status_UndoneMultiple_Fmt { get; }
    string Status_StartupError_Fmt { get; }
    string Status_OpeningRoot_Fmt { get; }
    string Status_RootUnavailable_Fmt { get; }
    string Status_XmpWriteErrors_Fmt { get; }
    /// <summary>
    /// Members named Suffix are fragments rather than whole messages. Where they are appended to
    /// other status text, a translation has to read correctly in that position.
    /// </summary>
    string Status_FitSuffix { get; }
    string Status_CachedSuffix { get; }
    string Status_FullResLoading { get; }
    string Status_FullResSuffix { get; }
    string Status_SearchHiddenByFilter { get; }
    string Status_ReadingRatings_Fmt { get; }
    string Status_ReadingRatingsWithMatches_Fmt { get; }

    // ---------- Undo verbs ----------
    string Verb_ClearRating { get; }
    string Verb_Rate_Fmt { get; }
    string Verb_ClearLabel { get; }
    string Verb_Label_Fmt { get; }
    string Verb_Pick { get; }
    string Verb_Reject { get; }
    string Verb_ApplyLook { get; }
    string Verb_RemoveEdit { get; }
    string Verb_ClearFlags { get; }

    // ---------- Licensing ----------
    string License_AppTitle { get; }
    string License_ExpiredMessage { get; }
    /// <summary>
    /// Plural and singular warning templates are separate members, and the interface does not
    /// choose between them. A caller with one day left would use the singular template with 1; with
    /// 5 days left, it would use the plural template with 5.
    /// </summary>
    string License_WarningDays_Fmt { get; }
    string License_WarningDay_Fmt { get; }
    string License_UnhandledError_Fmt { get; }
    string License_Buy { get; }
    string About_TrialTermsLink { get; }
    string LangCode { get; }
    string License_KeyEntry_Title { get; }
    string License_KeyEntry_Prompt { get; }
    string License_KeyEntry_KeyLabel { get; }
    string License_KeyEntry_KeyPlaceholder { get; }
    string License_KeyEntry_Activate { get; }
    string License_KeyEntry_Activating { get; }
    string License_KeyEntry_InvalidFormat { get; }
    /// <summary>
    /// Activation results have one text per outcome, and these members carry no numeric value. A
    /// new outcome needs a new member in every implementation.
    /// </summary>
    string License_Result_Success_Fmt { get; }
    string License_Result_InvalidKeyFormat { get; }
    string License_Result_NotFound { get; }
    string License_Result_ForceBudgetExhausted { get; }
    string License_Result_Revoked_Fmt { get; }
    string License_Result_Expired { get; }
    string License_Result_NetworkError { get; }
    string License_Result_ServerError { get; }
    string License_Result_UnexpectedResponse { get; }
    string License_SlotBusy_Title { get; }
    string License_SlotBusy_Message { get; }
    string License_SlotBusy_ForceButton { get; }
    string License_Lockout_Title { get; }
    string License_Lockout_DemoExpired_Fmt { get; }
    string License_Lockout_TimedExpired_Fmt { get; }
    string License_Lockout_Revoked_Fmt { get; }
    string License_Lockout_InvalidCert { get; }
    string License_Lockout_IdentityMismatch { get; }
    string License_Lockout_MajorMismatch_Fmt { get; }
    string License_Lockout_EnterKey { get; }
    string License_Lockout_Reactivate { get; }
    string License_Lockout_Quit { get; }
    string License_About_RegisteredFor_Fmt { get; }
    string License_About_Lifetime_Fmt { get; }
    string License_About_TimedActive_Fmt { get; }
    string License_About_Demo_Fmt { get; }
    string License_About_DemoDay { get; }
    string License_About_DemoExpired { get; }
    string License_About_TimedExpired { get; }
    string Main_Edit { get; }
    string Main_Edit_Tooltip { get; }
    string License_Edition_Pro { get; }
    string License_Edition_Standard { get; }
    string License_About_Edition_Fmt { get; }
    string License_EditIsPro { get; }
    string License_EditIsProTooltip { get; }
    string License_Release_Button { get; }
    string License_Release_Confirm_Title { get; }
    string License_Release_Confirm_Message { get; }
    string License_Release_Success { get; }
    string License_Release_Failure_Fmt { get; }

    // ---------- Updates ----------
    string Update_DialogTitle { get; }
    string Update_OptionalMessage_Fmt { get; }
    string Update_ForceMessage_Fmt { get; }
    string Update_InstallNow { get; }
    /// <summary>
    /// Update_Downloading_Fmt and Update_Downloading are a template and a plain text for the same
    /// stage. A caller with no value to insert can use the plain member.
    /// </summary>
    string Update_Downloading_Fmt { get; }
    string Update_Downloading { get; }
    string Update_Verifying { get; }
    string Update_Installing { get; }
    string Update_Failed { get; }
    string Update_UpgradeAvailableMessage_Fmt { get; }
    string Update_CheckButton { get; }
    string Update_CheckInProgress { get; }
    string Update_UpToDate { get; }

    // ---------- Benchmark ----------
    string Bench_Title { get; }
    string Bench_Running { get; }

    // ---------- Search ----------
    string Search_Placeholder { get; }
    string Search_Folders { get; }
    string Search_Files { get; }
    string Search_Hint_MinChars_Fmt { get; }
    string Search_Hint_NoMatch { get; }
    /// <summary>
    /// Search_AndMore_Fmt and Confirm_AndMore_Fmt are separate templates, so search results and
    /// confirmation lists can word their remaining-count lines differently.
    /// </summary>
    string Search_AndMore_Fmt { get; }
    string Search_SelectInGrid { get; }
    string Search_FilterInGrid { get; }
    string Search_SelectedCount_Fmt { get; }

    // ---------- Slideshow ----------
    string Slideshow_PlayTooltip { get; }
    string Slideshow_PauseTooltip { get; }
    string Slideshow_ExitTooltip { get; }
    string Slideshow_SpeedLabel_Fmt { get; }
    string Slideshow_SpeedTooltip { get; }
    string Slideshow_HelpKeyDescription { get; }
    /// <summary>
    /// Settings_SlideshowInterval and its tooltip are plain texts. The interval value and its
    /// allowed range are not defined by this interface.
    /// </summary>
    string Settings_SlideshowInterval { get; }
    string Settings_SlideshowInterval_Tooltip { get; }
}
