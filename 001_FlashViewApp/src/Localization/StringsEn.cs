/*
 * Supplies the English text for the application's user interface as a fixed table of get-only
 * properties, each returning a string literal and holding no state. Nothing needs to be called in
 * any order; reading a property just yields its text. The members ending in _Fmt carry numbered
 * slots such as {0} and {1}. For those, the number, order and meaning of the arguments are a
 * contract between each string and the code that fills it. A few members that are not named _Fmt
 * also contain braces, and those braces change how the text may be passed on.
 */
using System;

namespace FlashView.App.Localization
{
    /// <summary>
    /// Sealed and internal, so this type cannot be subclassed or used outside its assembly. Every
    /// member is an expression-bodied property returning a literal, and C# interns literals, so
    /// repeated reads give the same string instance. Because the class implements IStrings, the
    /// compiler rejects it if any interface member is missing. Adding a key to IStrings therefore
    /// means adding a matching property here with the same name and type.
    /// </summary>
    internal sealed class StringsEn : IStrings
    {
        public string Common_OK          => "OK";
        /// <summary>
        /// Common_Cancel, Export_Cancel and Edit_Cancel are separate members that currently share
        /// the text "Cancel". Rewording one of them leaves the other two unchanged.
        /// </summary>
        public string Common_Cancel      => "Cancel";
        /// <summary>
        /// Most ellipses in this table are the single character …, not three periods.
        /// License_KeyEntry_Activating further down is the exception: it uses " ..." with a leading
        /// space.
        /// </summary>
        public string Common_About       => "About…";
        public string Common_Close => "Close";

        public string About_Title        => "About FlashView";
        public string About_VersionPrefix => "Version ";
        /// <summary>
        /// Two slots are filled in order: {0} comes before {1}, both after the © sign. For example,
        /// the arguments "X" and "Y" produce "© X Y. All rights reserved." Swapping the arguments
        /// swaps the two words in the output.
        /// </summary>
        public string About_Copyright_Fmt => "© {0} {1}. All rights reserved.";
        /// <summary>
        /// The backslash-escaped quotes put literal double-quote characters around "as is" in the
        /// returned text.
        /// </summary>
        public string About_Disclaimer   => "FlashView is provided \"as is\" without warranty. See the Terms of Use for details.";
        /// <summary>
        /// The slot receives an already-converted value. How the date looks depends entirely on how
        /// the caller turns it into text, because the format item {0} has no format specifier.
        /// </summary>
        public string About_LicenseValidUntil_Fmt => "Test build — valid until {0}";

        public string Confirm_Title              => "Confirm";
        public string Confirm_Continue           => "Continue?";
        /// <summary>
        /// Pairs with Confirm_DeleteMultiple_Fmt below, which has no plural logic of its own.
        /// Passing a count of 1 to that member would produce "Move 1 files to the Recycle Bin?", so
        /// this singular member is the one that fits a single file.
        /// </summary>
        public string Confirm_DeleteSingle       => "Move this file to the Recycle Bin?";
        public string Confirm_DeleteMultiple_Fmt => "Move {0} files to the Recycle Bin?";
        public string Confirm_DeleteTitle        => "Move to Recycle Bin";
        public string Confirm_DeleteButton       => "Delete";
        public string Confirm_RemoveEdits_Fmt    => "Remove edits from {0} pictures?";
        public string Confirm_RemoveEditsButton  => "Remove";
        /// <summary>
        /// The slot holds the total number of pictures, for example 10 giving "Apply look to 10
        /// pictures?". The next member reports a subset of that same total, for example "4 of them
        /// already have a look, which will be replaced."
        /// </summary>
        public string Confirm_ApplyLook_Fmt      => "Apply look to {0} pictures?";
        public string Confirm_ApplyLookReplaces_Fmt => "{0} of them already have a look, which will be replaced.";
        public string Confirm_ApplyLookKeeps        => "Crop, angle and redactions are kept.";
        public string Confirm_ApplyLookButton       => "Apply";
        /// <summary>
        /// Same text as Search_AndMore_Fmt further down, but a separate member; both expect a
        /// remaining count, for example 7 giving "… and 7 more".
        /// </summary>
        public string Confirm_AndMore_Fmt        => "… and {0} more";

        public string Confirm_BatchTitle         => "Apply to batch";
        /// <summary>
        /// {0} is inserted as the action phrase and {1} as the file count. For example, "Pick" and
        /// 12 give "Apply Pick to 12 files?". The confirmation detail on the next line names Ctrl+Z
        /// as literal text, so the shortcut wording is not tied to any key binding.
        /// </summary>
        public string Confirm_BatchQuestion_Fmt  => "Apply {0} to {1} files?";
        public string Confirm_BatchDetail        => "This touches each file's XMP metadata. You can revert with Ctrl+Z.";
        public string Confirm_BatchApply         => "Apply";

        public string Main_Open               => "Open";
        /// <summary>
        /// The shortcut inside the parentheses is plain text and is repeated in Help_KeyCtrlO. Both
        /// must be edited if the key changes, because nothing here links them to a binding.
        /// </summary>
        public string Main_Open_Tooltip       => "Open root folder (Ctrl+O)";
        public string Main_RecentRoots_Tooltip => "Recent roots";
        public string Main_RecentRoots_Empty   => "(no recent roots)";
        public string Main_RecentRoots_Clear   => "Clear history";
        public string Main_RecentRoots_BrowseNew => "Open another folder…";
        public string Main_Recursive          => "Recursive";
        public string Main_Recursive_Tooltip  => "Includes all subfolders, no depth limit.";
        public string Main_Depth              => "Group depth";
        /// <summary>
        /// The tooltip spells out fixed meanings for depth values 0, 1 and 2 as literals.
        /// Settings_ShootDepth further down is the settings-page label for the same idea and
        /// carries none of this detail.
        /// </summary>
        public string Main_Depth_Tooltip      => "Sort group depth in the Grid (0 = flat, 1 = Year, 2 = Year/Shoot). Does NOT affect recursion.";
        /// <summary>
        /// The three RAW filter labels form a cycle: all → no RAW → RAW only → all. Each of the
        /// three tooltips below names the state reached by the next click, so reordering the cycle
        /// means rewriting all three. Filter_NoRaw and Filter_OnlyRaw further down repeat two of
        /// these texts as separate members.
        /// </summary>
        public string Main_RawFilter_Show     => "all";
        public string Main_RawFilter_Hide     => "no RAW";
        public string Main_RawFilter_Only     => "RAW only";
        public string Main_RawFilter_Tooltip_Show => "All formats visible — click hides RAW (Shift+J)";
        public string Main_RawFilter_Tooltip_Hide => "RAW hidden — click shows RAW only (Shift+J)";
        public string Main_RawFilter_Tooltip_Only => "RAW only — click shows all formats again (Shift+J)";
        public string Grid_CloudOnly_Label   => "Cloud";
        /// <summary>
        /// Tells the user that clicking a cloud-only tile starts a download.
        /// Settings_CloudMode_Tooltip further down describes the same behaviour per mode, so the
        /// two texts describe overlapping ground.
        /// </summary>
        public string Grid_CloudOnly_Tooltip => "File is cloud-only — no local thumbnail. Click to open the image (this triggers the download).";
        public string Grid_CodecMissing_Label   => "HEIC codec missing";
        /// <summary>
        /// Names the two store extensions in curly quotes. Status_CodecMissing further down repeats
        /// the same product names in a longer sentence, so wording changes need to be made in both
        /// members.
        /// </summary>
        public string Grid_CodecMissing_Tooltip => "To view HEIC/HEIF, install “HEIF Image Extensions” and “HEVC Video Extensions” from the Microsoft Store.";
        public string Main_Folders            => "Folders";
        /// <summary>
        /// The middle dot · separates the panel toggle from the focus key, using the same separator
        /// convention as the filter tooltips further down. Shift+T and T are literal text here.
        /// </summary>
        public string Main_Folders_Tooltip    => "Toggle folder panel (Shift+T) · Focus (T)";
        public string Main_Grid               => "Grid";
        public string Main_Grid_Tooltip       => "Grid (G)";
        public string Main_Loupe              => "Loupe";
        public string Main_Loupe_Tooltip      => "Loupe (L)";
        public string Main_Help_Tooltip       => "Help (F1 or ?)";
        public string Main_Settings_Tooltip   => "Settings";
        public string Main_About_Tooltip      => "About FlashView";
        public string Main_OpenFolderButton   => "Open picture folder…";
        public string Main_OpenMyPicturesButton => "My Pictures";
        public string Main_OnboardingTagline  => "Quickly scan large photo archives — JPEG, CR3, NEF, ARW. Pick a picture folder.";
        public string Main_Empty_RecentsHeader => "Recent";
        public string Welcome_QuickStartHeader => "Quick start";
        public string Welcome_KeyGridLoupe     => "Switch Grid / Loupe";
        public string Welcome_KeyTree          => "Focus folder tree";
        public string Welcome_KeyHelp          => "All keyboard shortcuts";
        public string Welcome_KeyNav           => "Navigation";
        public string Welcome_KeyRate          => "Rate (or ★ bar)";
        public string Onboarding_Step1_Title    => "Welcome to FlashView";
        /// <summary>
        /// The key letters T, G and L in this body repeat those in the Main_*_Tooltip members above
        /// and in Welcome_Key*. None of them is derived from another member.
        /// </summary>
        public string Onboarding_Step1_Body     => "FlashView has three views: folder tree (T), image grid with thumbnails (G) and single-image loupe (L). Switch via key or click in the toolbar above.";
        public string Onboarding_Step2_Title    => "Filter above — rate below";
        public string Onboarding_Step2_Body     => "▽ filter bar at the top narrows the grid. ★ on the right (or key R) opens the rating bar at the image edge.";
        public string Onboarding_Step3_Title    => "All shortcuts";
        /// <summary>
        /// Uses a hyphen in "0-5", while Rate_BarTooltip further down writes "0–5" with an en dash.
        /// The two are independent literals.
        /// </summary>
        public string Onboarding_Step3_Body     => "The ? button on the right (or F1) shows all keyboard shortcuts. Rate 0-5, colors 6-9/V, pick/reject P/X.";
        public string Onboarding_Step3_Optional => "Rating is optional — FlashView works as a plain image viewer too.";
        public string Onboarding_Next         => "Next →";
        public string Onboarding_Done         => "Done";
        public string Onboarding_Skip         => "Skip tour";
        /// <summary>
        /// {0} is the current step and {1} the total, so 2 and 3 give "Step 2 / 3". This table
        /// defines three title/body pairs, and Settings_RestartFTU_Tooltip separately states
        /// "3-step" as fixed text.
        /// </summary>
        public string Onboarding_StepCounter_Fmt => "Step {0} / {1}";
        public string Settings_OnboardingHeader => "Welcome tour";
        public string Settings_TabDisplay       => "Display";
        public string Settings_TabGeneral       => "General";
        public string Settings_FolderHeader     => "Folder";
        public string Settings_SlideshowHeader  => "Slideshow";
        /// <summary>
        /// The member name says metadata, but the header text reads "Color labels". The text is
        /// what appears on screen.
        /// </summary>
        public string Settings_MetadataHeader        => "Color labels";
        public string Settings_ColorLabelFormat      => "Color labels compatible with:";
        public string Settings_ColorLabelFormat_Lightroom => "Lightroom (German localization)";
        public string Settings_ColorLabelFormat_Universal => "Bridge / digiKam / English tools";
        /// <summary>
        /// Together with the two choice labels above, this explains the label-compatibility switch.
        /// It refers to other applications only by the wording of those labels.
        /// </summary>
        public string Settings_ColorLabelFormat_Tooltip   => "If your color labels appear as a white flag in Lightroom or another app, switch this option.";
        public string Settings_ThumbResolution           => "Thumbnail:";
        public string Settings_ThumbResolution_Standard  => "Standard";
        public string Settings_ThumbResolution_Performance => "Performance";
        public string Settings_ThumbResolution_HiRes     => "Hi-Res";
        /// <summary>
        /// The pixel sizes 320, 480 and 640 are typed into the text. If the sizes change elsewhere,
        /// this sentence keeps showing the old numbers. The escaped quotes produce literal quote
        /// marks around each option name.
        /// </summary>
        public string Settings_ThumbResolution_Tooltip    => "Grid thumbnail resolution. \"Performance\" (320 px) is lean for older computers; \"Standard\" (480 px) is the default sharpness; \"Hi-Res\" (640 px) is the sharpest and uses more RAM and disk space.";
        public string Settings_RestartFTU        => "Restart tour";
        /// <summary>
        /// The sentence hard-codes "3-step"; it does not count the Onboarding_Step members.
        /// </summary>
        public string Settings_RestartFTU_Tooltip => "Resets the welcome tour. The 3-step sequence will appear on the next folder open.";
        public string Settings_RestartFTU_Confirmation => "Reset.";
        public string Main_OrPressCtrlO       => "or press Ctrl+O";
        public string Main_NoImagesMatchFilter => "No images match the filter.";
        public string Main_ClearFilter        => "Clear Filter";
        public string Main_Loading            => "Loading…";
        public string Main_SelectRootDialog   => "Select root folder";

        public string Filter_Label            => "Filter";
        public string Filter_BarTooltip       => "Filters the images shown in the grid — does not rate them.";
        public string Rate_Label              => "Rate";
        /// <summary>
        /// The key list uses en dashes (0–5, 6–9) and ends with V, X, U. Help_ColorLabels and
        /// Help_PickRejectClear further down describe the same keys in other words.
        /// </summary>
        public string Rate_BarTooltip         => "Rates the current image — also via keys 0–5, 6–9, V, X, U.";
        public string Main_RateBar_Tooltip    => "Toggle rating bar (R)";
        public string Help_ToggleRatingBar    => "Toggle rating bar";
        /// <summary>
        /// Every filter tooltip from here to Filter_OnlyPicks begins with the literal prefix
        /// "Filter: ". A translation has to carry that prefix in each member, because no member
        /// builds it from another.
        /// </summary>
        public string Filter_AtLeast          => "Filter: At least";
        public string Filter_Exact            => "Filter: Exact";
        public string Filter_AtMost           => "Filter: At most";
        public string Filter_Unrated          => "Filter: Unrated";
        public string Filter_Star1            => "Filter: 1 star";
        public string Filter_Star2            => "Filter: 2 stars";
        public string Filter_Star3            => "Filter: 3 stars";
        public string Filter_Star4            => "Filter: 4 stars";
        public string Filter_Star5            => "Filter: 5 stars";
        public string Filter_ColorRed         => "Filter: Red";
        public string Filter_ColorYellow      => "Filter: Yellow";
        public string Filter_ColorGreen       => "Filter: Green";
        public string Filter_ColorBlue        => "Filter: Blue";
        public string Filter_ColorPurple      => "Filter: Purple";
        public string Filter_OnlyPicks        => "Filter: Only picks";
        /// <summary>
        /// The three reject tooltips describe a cycle, off → only rejects → hidden → off. Each text
        /// states the current state, then after "Click:" the state that comes next.
        /// </summary>
        public string Filter_RejectTooltip_Off  => "Rejects: all visible · Click: show only rejects";
        public string Filter_RejectTooltip_Only => "Rejects: only these · Click: hide rejects";
        public string Filter_RejectTooltip_Hide => "Rejects: hidden · Click: filter off";
        public string Filter_EditLabel => "edited";
        public string Filter_OriginalsLabel => "originals";
        /// <summary>
        /// Both name formats insert the same argument. For example, "JPEG" gives "only JPEG" and
        /// "no JPEG".
        /// </summary>
        public string Filter_NameOnly_Fmt => "only {0}";
        public string Filter_NameHide_Fmt => "no {0}";
        /// <summary>
        /// The edit tooltips describe the cycle all → edited only → originals → all, with the same
        /// "state · Click: next" layout as the reject tooltips.
        /// </summary>
        public string Filter_EditTooltip_Off => "Edited: all visible · Click: show only edited";
        public string Filter_EditTooltip_Only => "Edited: only these · Click: show originals";
        public string Filter_EditTooltip_Originals => "Originals: everything unedited · Click: filter off";
        /// <summary>
        /// {0} appears twice and both are filled from the one argument. With "JPEG" this yields
        /// "only JPEG · Click: hide JPEG". Reusing an index needs no extra argument.
        /// </summary>
        public string Filter_NameTooltip_Only => "only {0} · Click: hide {0}";
        /// <summary>
        /// Also uses {0} twice. With "JPEG" it gives "JPEG hidden · Click: show only JPEG".
        /// </summary>
        public string Filter_NameTooltip_HideBackToOnly => "{0} hidden · Click: show only {0}";
        public string Filter_Clear            => "Clear";
        public string Filter_NoRaw            => "no RAW";
        public string Filter_OnlyRaw          => "RAW only";
        /// <summary>
        /// Shift+D and Shift+E are written into the text, separately from Help_DateFilter, which
        /// describes the date toggle without a key.
        /// </summary>
        public string Filter_DateTooltip      => "Filter: date (Shift+D)";
        public string Filter_ExifTooltip      => "Filter: EXIF (Shift+E)";
        public string Filter_ExifCamera       => "Camera";
        public string Filter_ExifLens         => "Lens";
        public string Filter_ExifArtist       => "Photographer";
        public string Filter_ExifIso          => "ISO";
        public string Filter_ExifAperture     => "Aperture";
        public string Filter_ExifShutter      => "Shutter";
        public string Filter_ExifFocal        => "Focal length";
        public string Filter_ExifReset        => "Reset EXIF";
        public string Filter_DateFrom         => "From";
        public string Filter_DateTo           => "To";
        public string Filter_DatePresetsLabel => "Quick select:";
        public string Filter_DatePresetToday  => "Today";
        public string Filter_DatePresetLast7  => "Last 7 days";
        public string Filter_DatePresetLast30 => "Last 30 days";
        public string Filter_DatePresetYear   => "This year";
        public string Filter_DateReset        => "Reset date";
        public string Export_Title            => "Export";
        /// <summary>
        /// One slot for the image count. For example, 25 gives "25 images will be exported"; no
        /// singular form is defined.
        /// </summary>
        public string Export_HeaderCount_Fmt  => "{0} images will be exported";
        public string Export_TargetLabel      => "Target folder";
        public string Export_Browse           => "Browse…";
        public string Export_NameOriginal     => "Keep original names";
        public string Export_NamePrefix       => "Rename (prefix + number)";
        public string Export_PrefixLabel      => "Prefix";
        public string Export_ResizeCheck      => "Resize to long edge (px)";
        public string Export_QualityLabel     => "JPEG quality";
        public string Export_PreviewLabel     => "Example:";
        public string Export_Run              => "Export";
        public string Export_Cancel           => "Cancel";
        public string Export_SelectTargetTitle => "Choose target folder";
        public string Export_Tooltip          => "Export selection/filter (Ctrl+E)";
        /// <summary>
        /// {0} is the number done and {1} the total, so 3 and 40 give "Exporting… 3/40".
        /// </summary>
        public string Export_Progress_Fmt      => "Exporting… {0}/{1}";
        /// <summary>
        /// The three slots are, in order, exported, renamed and failed. For example, 38, 2 and 0
        /// give "Export: 38 exported · 2 renamed · 0 failed". Argument order must follow that
        /// sequence.
        /// </summary>
        public string Export_Summary_Fmt       => "Export: {0} exported · {1} renamed · {2} failed";
        public string Export_Cancelled         => "Export cancelled";

        public string Menu_Slideshow          => "Slideshow";
        /// <summary>
        /// Only display text for a menu. It repeats the key already embedded in Export_Tooltip and
        /// does not define the binding.
        /// </summary>
        public string Export_Gesture          => "Ctrl+E";

        public string Import_Title            => "Import from card";
        public string Import_Header           => "Card import";
        public string Import_SourceLabel      => "Source (card or folder)";
        public string Import_TargetLabel      => "Destination folder";
        public string Import_SelectSourceTitle => "Select source";
        /// <summary>
        /// YYYY and YYYY-MM-DD are literal letters shown to the user, not format patterns applied
        /// to a date.
        /// </summary>
        public string Import_NestYear         => "Year folder (YYYY)";
        public string Import_NestDate         => "Date folder (YYYY-MM-DD)";
        public string Import_FolderSchemeLabel => "Folder";
        public string Import_SplitByDay       => "One folder per shooting day";
        public string Import_DayStart4        => "Day starts at 4:00 AM (night shoots)";
        public string Import_Rename           => "Rename files";
        public string Import_TokenTooltip     => "Insert placeholder";
        public string Import_DayCount_Fmt     => "{0} shooting days";
        /// <summary>
        /// The slot sits inside typographic quotes, for example giving Unclosed brace: “{yyyy”.
        /// Only this format string is parsed, so braces inside the argument come out unchanged.
        /// </summary>
        public string Import_Template_Unclosed => "Unclosed brace: “{0}”";
        /// <summary>
        /// Contains a literal "{}" and has no slots. Passed through String.Format as a format
        /// string, it would throw a FormatException, so it has to be shown as the raw text.
        /// </summary>
        public string Import_Template_Empty   => "Empty placeholder “{}”";
        /// <summary>
        /// Despite the missing _Fmt suffix, this string has a {0} slot for the rejected
        /// placeholder. Later in the same sentence, "Year, month and day" are plain words.
        /// </summary>
        public string Import_Template_NoTime  => "{0} is a time of day — that would create one folder per second. Year, month and day are allowed.";
        public string Import_Template_Unknown => "Unknown placeholder {0}";
        /// <summary>
        /// With the argument "{filename}", the output begins "{filename} belongs in the file
        /// pattern"; the argument's braces are not interpreted.
        /// </summary>
        public string Import_Template_NoFileName => "{0} belongs in the file pattern, not in the folder name — it would create one folder per image.";
        public string Import_Template_NoCounter  => "{0} belongs in the file pattern, not in the folder name.";
        public string Import_PatternLabel     => "Pattern";
        public string Import_Pattern_Empty    => "This pattern produces an empty file name.";
        /// <summary>
        /// Contains {filename} and {###} as literal text, not format items. String.Format would
        /// throw a FormatException on them, so the member must be displayed verbatim. The same
        /// applies to Import_Pattern_CounterWarning on the next line.
        /// </summary>
        public string Import_Pattern_NotUnique => "The pattern needs {filename} or a counter such as {###} — otherwise several shots get the same name and one of them is skipped while copying.";
        public string Import_Pattern_CounterWarning => "Without {filename} the numbers depend on the order of files on the card. Deleting in-camera between two imports shifts them, and the second import creates duplicates.";
        public string Import_ShootName        => "Label (optional)";
        /// <summary>
        /// An alternative to Import_ShootName above: the same field labelled as required instead of
        /// optional.
        /// </summary>
        public string Import_ShootName_Required => "Label (required)";
        public string Import_Verify           => "Verify copy (hash)";
        public string Import_Eject            => "Eject card after import";
        public string Import_PreviewLabel     => "Destination:";
        public string Import_Run              => "Import";
        public string Import_MenuItem         => "Import from card…";
        public string Import_Tooltip          => "Import from card (Ctrl+I)";
        public string Import_Gesture          => "Ctrl+I";
        public string Import_Progress_Fmt     => "Importing… {0}/{1}";
        /// <summary>
        /// Three counts in the order copied, skipped, failed. Copy_Summary_Fmt further down has the
        /// same text and order but is a separate member.
        /// </summary>
        public string Import_Summary_Fmt      => "{0} copied · {1} skipped · {2} failed";
        /// <summary>
        /// Uses "file(s)" so a single text covers any count, unlike the separate singular/plural
        /// pairs elsewhere in this table.
        /// </summary>
        public string Import_RetryPrompt_Fmt  => "{0} file(s) failed. Retry?";
        public string Import_RetryFailed      => "Retry failed";
        public string Import_DialogTitle      => "Card import";
        public string Import_NoFiles          => "No files found in source";
        public string Import_FileCount_Fmt    => "{0} files";

        public string Copy_Title              => "Copy to folder";
        public string Copy_Header_Fmt         => "Copy {0} image(s)";
        public string Copy_TargetLabel        => "Destination folder";
        public string Copy_Verify             => "Verify copy (hash)";
        public string Copy_Run                => "Copy";
        public string Copy_MenuItem           => "Copy to folder…";
        public string Copy_Progress_Fmt       => "Copying… {0}/{1}";
        public string Copy_Summary_Fmt        => "{0} copied · {1} skipped · {2} failed";
        public string Menu_Delete             => "Delete";
        public string Delete_Gesture          => "Del";
        /// <summary>
        /// AutoAdvance_Indicator and Menu_FastCulling both read "Auto-advance", while
        /// Help_FastCulling describes the same feature in a different phrase.
        /// </summary>
        public string AutoAdvance_Indicator => "Auto-advance";
        public string Help_FastCulling        => "Advance after rating (Loupe)";
        public string Menu_FastCulling        => "Auto-advance";
        public string Menu_ShowExif           => "EXIF info";
        public string Menu_Histogram          => "Histogram";
        public string Menu_Compare            => "Compare";
        public string Menu_ZoomSync           => "Sync zoom";
        public string Menu_StickyZoom         => "Lock zoom";
        public string Edit_Title              => "Edit";
        public string Edit_Crop               => "Crop";
        /// <summary>
        /// The escaped quotes produce "Apply" in straight quotes, matching the text of Edit_Apply.
        /// </summary>
        public string Edit_CropHint           => "Crop: drag a rectangle, then \"Apply\" — an unapplied rectangle is discarded.";
        public string Edit_UndoHint           => "Ctrl+Z undo";
        public string Edit_Straighten         => "Straighten";
        /// <summary>
        /// The ±15° range is fixed text, so the slider's real limits are not read from here.
        /// </summary>
        public string Edit_StraightenHint     => "Straighten: drag a line along the horizon or an edge, fine-tune with the slider (±15°).";
        public string Edit_StraightenAngle    => "Angle";
        public string Edit_StraightenDrawHint => "Drag a line along the horizon/edge";
        public string Edit_Grid               => "Grid";
        public string Edit_GridHint           => "Toggle the alignment grid";
        public string Edit_RotateCcw          => "Rotate 90° counter-clockwise — lossless (JPEG: EXIF, RAW: XMP sidecar)";
        /// <summary>
        /// Both rotate descriptions state how the rotation is recorded for JPEG and RAW files. They
        /// are tooltip text, kept apart from the short menu labels Menu_RotateCcw and
        /// Menu_RotateCw.
        /// </summary>
        public string Edit_RotateCw           => "Rotate 90° clockwise — lossless (JPEG: EXIF, RAW: XMP sidecar)";
        public string Edit_ExportCopy         => "Save copy";
        public string Edit_Before             => "Before";
        public string Edit_Done               => "Done";
        public string Edit_RatioFree          => "Free";
        public string Edit_RatioOriginal      => "Original";
        public string Edit_RatioSwap          => "Swap portrait/landscape (X)";
        public string Edit_RotateFailed_Fmt   => "Rotate failed: {0}";
        public string Edit_Apply              => "Apply";
        public string Edit_ExportSaved_Fmt    => "Saved: {0}";
        public string Edit_RecipeLoaded       => "Edit loaded";
        public string Edit_RemoveRecipe => "Remove edit";
        public string Menu_Edit                => "Edit";
        public string Menu_EditExternally_Fmt    => "Edit in {0}…";
        public string Status_HandingOver_Fmt     => "Handing over to {0}…";
        /// <summary>
        /// Two slots: {0} is the item and {1} the receiving program. For example, "a.psd" and
        /// "Editor" give "a.psd handed over to Editor."
        /// </summary>
        public string Status_HandedOver_Fmt      => "{0} handed over to {1}.";
        public string Status_HandoverFailed_Fmt  => "Handover failed: {0}";
        public string Status_PsdReturned_Fmt     => "{0} changed — reading…";
        public string Status_PsdUpdated_Fmt      => "{0} updated.";
        public string Status_PsdBusy_Fmt         => "{0} is still busy — save again or press F5.";
        /// <summary>
        /// Names a specific external program and one of its save options as fixed words, with the
        /// file name in {0}.
        /// </summary>
        public string Status_PsdNoComposite_Fmt  => "{0} has no composite — save it in Photoshop with “Maximize Compatibility”.";
        public string Edit_RecipeRemoved_Fmt => "{0} edit(s) removed";
        public string Edit_ResetAllHint => "Reset everything — sliders, redactions, crop and angle";
        public string Edit_Save => "Save";
        public string Edit_SaveHint => "Save the edit and close (E / Ctrl+S) — editable again any time";
        public string Edit_SaveMenuHint => "More save options";
        public string Edit_Cancel => "Cancel";
        public string Edit_CancelHint => "Close without saving (Esc)";
        public string Edit_UnsavedQuestion => "Save this edit?";
        public string Edit_UnsavedDetail => "The edit has not been saved yet.";
        public string Edit_KeepEditingButton => "Keep editing";
        public string Edit_DiscardButton => "Discard";
        /// <summary>
        /// The slot is wrapped in escaped double quotes, so "x.jpg" yields Not saved: "x.jpg"
        /// already exists.
        /// </summary>
        public string Edit_RenderTargetOccupied_Fmt => "Not saved: \"{0}\" already exists.";
        public string Edit_ExportFailed_Fmt => "Export failed: {0}";
        public string Menu_Rotate             => "Rotate";
        /// <summary>
        /// Progress uses {0} as the number done and {1} as the total. For example, 4 and 20 give
        /// "Applying look … 4/20", with a space before the ellipsis, unlike the Export and Import
        /// progress texts.
        /// </summary>
        public string Edit_BatchLookProgress_Fmt     => "Applying look … {0}/{1}";
        public string Edit_BatchLookDone_Fmt         => "{0} images edited";
        /// <summary>
        /// The batch-look outcome texts share {0} for successes; {1} means failures here and
        /// skipped items in Edit_BatchLookBlocked_Fmt.
        /// </summary>
        public string Edit_BatchLookDoneWithErrors_Fmt => "{0} images edited, {1} failed";
        public string Edit_BatchLookBlocked_Fmt      => "{0} images edited, {1} skipped (target name taken)";
        public string Edit_SaveFailed_Fmt            => "Not saved: \"{0}\" could not be written";
        public string Menu_RotateCcw          => "90° counter-clockwise";
        public string Menu_RotateCw           => "90° clockwise";
        public string Edit_Look               => "Look";
        public string Edit_Adjust             => "Adjust";
        public string Edit_ResetLook          => "Reset";
        public string Edit_Strength           => "Strength";
        public string Edit_BwFilter           => "Filter";
        public string Edit_Nr                 => "Denoise";
        public string Edit_NrChroma           => "Color";
        public string Edit_NrLuma             => "Luminance";
        public string Edit_NrAuto             => "Auto";

        /// <summary>
        /// The AltGr+V in this text matches Edit_PasteGesture further down by wording only.
        /// Changing the gesture means editing every member that mentions it.
        /// </summary>
        public string Edit_LookCopied         => "Style copied (AltGr+V to paste)";
        public string Edit_LookCopiedNone     => "No style copied — AltGr+V removes edits";
        public string Edit_RawFallbackJpeg    => "Camera JPEG at full resolution";
        public string Edit_LookCopiedEmpty    => "No style to copy — this picture only has crop, angle or redactions";
        public string Edit_LookPasted         => "Style pasted";
        public string Edit_PasteLook          => "Paste style";
        public string Edit_Presets            => "Style";
        public string Edit_ClipboardHint      => "Copy style";
        public string Edit_CopyGesture        => "AltGr+C";
        public string Edit_PasteGesture       => "AltGr+V";
        public string Edit_StyleMenuHint      => "Update or delete style";
        public string Menu_EditGroup          => "Editing";
        public string Edit_NoStylesYet        => "No styles saved yet";
        public string Edit_ApplyStyle         => "Apply";
        public string Edit_UpdateStyle        => "Update";
        public string Edit_SaveStyleAs        => "Save as…";
        public string Edit_SavePreset         => "Save";
        public string Edit_PresetNameHint     => "Style name…";
        public string Edit_DeletePreset       => "Delete";
        /// <summary>
        /// The style name goes inside typographic quotes. For example, "Warm" gives Style “Warm”
        /// saved; the applied, deleted and missing-look messages follow the same pattern.
        /// </summary>
        public string Edit_PresetSaved_Fmt    => "Style “{0}” saved";
        public string Edit_PresetApplied_Fmt  => "Style “{0}” applied";
        public string Edit_PresetDeleted_Fmt  => "Style “{0}” deleted";
        public string Edit_LookMissing_Fmt    => "Look “{0}” is not available on this PC";
        public string Menu_ApplyPreset        => "Style";
        public string Edit_Brightness         => "Brightness";
        public string Edit_Contrast           => "Contrast";
        public string Edit_Saturation         => "Saturation";
        public string Edit_Warmth             => "Warmth";
        public string Edit_Exposure           => "Exposure";
        public string Edit_Tint               => "Tint";
        public string Edit_Highlights         => "Highlights";
        public string Edit_Shadows            => "Shadows";
        public string Edit_Vignette           => "Vignette";
        public string Edit_Sharpen            => "Sharpen";
        public string Edit_Structure          => "Structure";
        public string Edit_Redact             => "Redact";
        /// <summary>
        /// A compact hint with its actions separated by commas; "Del" matches the text of
        /// Delete_Gesture.
        /// </summary>
        public string Edit_RedactHint         => "Drag = new region, handles = adjust, top stalk = rotate, Del = delete";
        public string Edit_RedactBlur         => "Blur";
        public string Edit_RedactBlack        => "Black";
        public string Edit_RedactMosaic       => "Mosaic";
        public string Edit_RedactStrength     => "Strength";
        public string Menu_CopyImage          => "Copy image";
        public string Menu_CopyPath           => "Copy path";
        /// <summary>
        /// The gesture labels here repeat the Help_Key* texts further down word for word but are
        /// separate members.
        /// </summary>
        public string CopyImage_Gesture       => "Ctrl+C";
        public string CopyPath_Gesture        => "Ctrl+Shift+C";
        public string Menu_Fullscreen         => "Fullscreen";
        public string Menu_SecondScreen       => "Second monitor";
        public string Menu_SelectAll          => "Select all";
        public string Menu_ClearSelection     => "Clear selection";
        public string Menu_Undo               => "Undo";
        public string SelectAll_Gesture       => "Ctrl+A";
        public string ClearSelection_Gesture  => "Ctrl+D";
        public string Undo_Gesture            => "Ctrl+Z";
        /// <summary>
        /// Three words for points on the JPEG quality scale; the numbers they stand for are not
        /// defined here.
        /// </summary>
        public string Export_QLow             => "low";
        public string Export_QRecommended     => "recommended";
        public string Export_QMax             => "maximum";
        public string Help_Title              => "Keyboard Shortcuts";
        public string Help_Close              => "Click outside or press Esc to close";
        public string Help_PrevNextFirstLast  => "Previous / Next / First / Last image";
        public string Help_CtrlNavLayer       => "Navigate images without moving focus, even from the folder tree";
        public string Help_EnterToggle        => "Open the image, close the image";
        public string Help_KeyEnter            => "Enter";
        public string Help_SetRating          => "Set rating (0 = clear)";
        public string Help_ColorLabels        => "Color label Red / Yellow / Green / Blue / Purple";
        public string Help_PickRejectClear    => "Pick / Reject / clear";
        public string Help_GridView           => "Grid view";
        public string Help_LoupeViewWithEsc   => "Loupe (Esc back to Grid)";
        public string Help_FocusTree          => "Focus folder tree";
        public string Help_ToggleTree         => "Toggle folder panel";
        public string Help_ToggleRecursive    => "Toggle Recursive scan";
        public string Help_ToggleRawFilter    => "Cycle RAW filter (all / no RAW / RAW only)";
        public string Help_DateFilter         => "Toggle date filter";
        public string Help_OpenRoot           => "Open Root folder…";
        public string Help_CopyImage          => "Copy image to clipboard";
        public string Help_CopyPath           => "Copy file path";
        public string Help_ToggleHelp         => "Toggle this help";
        public string Help_ToggleFullscreen   => "Toggle fullscreen";
        public string Help_ToggleSecondaryDisplay => "Loupe on 2nd monitor (only with multiple displays)";
        public string Help_CloseEsc           => "Close help / Loupe";
        public string Help_MouseWheel         => "Navigate images";
        public string Help_CtrlClick          => "Toggle item in selection";
        public string Help_ShiftClick         => "Extend selection range";
        public string Help_SelectAll          => "Select all";
        public string Help_Deselect           => "Deselect all";
        public string Help_Delete             => "Move to Recycle Bin (single or selection)";
        public string Help_Undo               => "Undo last rating";
        public string Help_KeyMouseWheel      => "Mouse wheel";
        public string Help_KeyCtrlWheel       => "Ctrl+Wheel";
        public string Help_KeyCtrlNav         => "Ctrl+nav keys";
        public string Help_KeySingleClick     => "Click";
        public string Help_KeyDoubleClick     => "Double-click";
        /// <summary>
        /// Lists two keys for one action. Help_Search_OpenReopen further down explains what the
        /// second key, F3, does differently.
        /// </summary>
        public string Help_KeyCtrlF           => "Ctrl+F / F3";
        public string Help_KeyCtrlClick       => "Ctrl+Click";
        public string Help_KeyCtrlA           => "Ctrl+A";
        public string Help_KeyCtrlD           => "Ctrl+D";
        public string Help_KeyCtrlZ           => "Ctrl+Z";
        public string Help_KeyCtrlO           => "Ctrl+O";
        public string Help_KeyCtrlC           => "Ctrl+C";
        public string Help_KeyCtrlShiftC      => "Ctrl+Shift+C";
        public string Help_CtrlWheel          => "Zoom in / out";
        /// <summary>
        /// Writes "100 %" with a space before the percent sign, while Update_Downloading_Fmt
        /// further down puts % directly after its number.
        /// </summary>
        public string Help_SingleClick        => "Toggle 100 % / Fit (Loupe)";
        public string Help_DoubleClick        => "Back to grid (Loupe)";
        public string Help_ToggleExif         => "Toggle EXIF panel (Loupe)";
        public string Help_Histogram          => "Toggle histogram (Loupe)";
        public string Help_Compare            => "Toggle Compare (Loupe)";
        public string Help_Promote            => "Make candidate the reference (Compare)";
        public string Help_Swap               => "Swap candidate/reference (Compare)";
        public string Help_SwitchSide         => "Switch active side (Compare)";
        public string Compare_Candidate       => "Candidate";
        public string Compare_Reference       => "Reference";
        /// <summary>
        /// States the minimum of 2 images as fixed text.
        /// </summary>
        public string Status_CompareNeedsTwo  => "Compare needs at least 2 images.";
        public string Settings_CompareHeader   => "Compare";
        public string Settings_CompareCandidateSide => "Candidate side";
        public string Settings_CompareSideLeft     => "Left";
        public string Settings_CompareSideRight    => "Right";
        public string Settings_CompareZoomSync     => "Sync zoom/pan";
        public string Settings_ExifHeader          => "EXIF metadata";
        public string Settings_ExifEnabled         => "Enable EXIF sort & filter";
        /// <summary>
        /// "Off by default" is a statement in the text only. It does not set or read any setting.
        /// </summary>
        public string Settings_ExifEnabled_Tooltip => "Reads camera metadata (camera, lens, ISO, capture date) in the background so you can sort and filter by it. Off by default.";

        // Help groups
        public string Help_Group_Navigation    => "Navigation";
        public string Help_Group_View          => "View";
        public string Help_Group_Compare       => "Compare";
        public string Help_Group_Search        => "Search";
        public string Help_Group_Mouse         => "Mouse";
        /// <summary>
        /// The F3 behaviour is described in text only, matching the second key in Help_KeyCtrlF.
        /// </summary>
        public string Help_Search_OpenReopen   => "Open search (F3 reopens with last query)";
        public string Help_Search_Navigate     => "Move through results";
        public string Help_Search_Activate     => "Open highlighted result";
        public string Help_Search_Close        => "Close search";
        public string Help_Refresh             => "Rescan folder (files + ratings)";
        public string Help_Group_Rating        => "Rating";
        public string Help_Group_Selection     => "Selection";
        public string Help_Group_Files         => "Files & Clipboard";
        public string Help_Group_Help          => "Help";

        // EXIF panel
        public string Exif_Title          => "EXIF";
        public string Exif_Camera         => "Camera";
        public string Exif_Lens           => "Lens";
        public string Exif_FocalLength    => "Focal";
        public string Exif_Aperture       => "Aperture";
        public string Exif_Shutter        => "Shutter";
        public string Exif_Iso            => "ISO";
        public string Exif_ExposureBias   => "Exp. comp.";
        public string Exif_DateTaken      => "Date taken";
        public string Exif_FileDate       => "File date";
        public string Exif_PixelSize      => "Pixels";
        public string Exif_FileSize       => "File size";
        public string Exif_Artist         => "Photographer";
        public string Exif_Copyright      => "Copyright";
        public string Exif_Empty          => "No EXIF data available.";

        // Settings
        public string Settings_Title         => "Settings";
        public string Settings_CacheHeader   => "Cache";
        public string Settings_CachePath     => "Cache path";
        public string Settings_CacheSize     => "Cache size";
        /// <summary>
        /// Three possible texts for the cache-size display: while measuring, while clearing, and
        /// when nothing is stored.
        /// </summary>
        public string Settings_CacheCalculating => "calculating…";
        public string Settings_CacheClearing => "clearing…";
        public string Settings_CacheEmpty    => "empty";
        public string Settings_ClearCache    => "Clear cache";
        public string Settings_CacheCleared  => "Cache cleared.";
        public string Settings_GridHeader    => "Grid";
        public string Settings_Columns       => "Columns";
        public string Settings_ColumnsAuto   => "Auto";
        public string Settings_SortBy        => "Sort by";
        public string Settings_SortName      => "Name";
        public string Settings_SortDate      => "File date";
        public string Settings_SortRating    => "Rating";
        public string Settings_SortColor     => "Color";
        public string Settings_SortSize      => "Size";
        public string Settings_SortDateTaken => "Capture date";
        public string Settings_SortAsc       => "Asc";
        public string Settings_SortDesc      => "Desc";
        public string Filter_SortTooltip     => "Sort";
        public string Menu_Sort              => "Sort…";
        public string Menu_Columns           => "Columns";
        public string Sort_Gesture           => "Shift+O";
        public string Help_Sort              => "Open sort";
        public string Settings_Recursive     => "Recursive (include subfolders)";
        public string Settings_ShootDepth    => "Group depth:";
        public string Settings_CloudMode     => "Cloud thumbnails";
        /// <summary>
        /// Describes three modes whose labels follow as Off, Preview and Load all. The "N" in the
        /// text is a plain letter, not a slot, and the preview count has its own label,
        /// Settings_CloudPreviewCount.
        /// </summary>
        public string Settings_CloudMode_Tooltip => "How FlashView loads thumbnails for cloud-only files (OneDrive, Dropbox, Nextcloud). \"Off\": no auto-download — the grid shows a cloud icon and the image loads only when opened directly. \"Preview\": the first N images load when you open a folder, and a click loads any other tile. \"Load all\": all thumbnails load as you scroll (defeats Files-On-Demand).";
        public string Settings_CloudMode_Off      => "Off";
        public string Settings_CloudMode_Preview  => "Preview";
        public string Settings_CloudMode_On       => "Load all";
        public string Settings_CloudPreviewCount  => "Preview count:";
        public string Settings_WindowHeader  => "Window";
        public string Settings_SingleWindow  => "Single window (closes other instances on start)";
        public string Settings_FileAssocHeader => "File association";
        public string Settings_Register       => "Register";
        public string Settings_Unregister     => "Unregister";
        public string Settings_RegisterTooltip => "Offer FlashView in the Open With menu for image and raw files";
        public string Settings_RegisterSuccess => "Registered. Windows → Open With → FlashView.";
        /// <summary>
        /// Ends in a colon and a space with no slot, leaving room for text appended after it. For
        /// example, adding "Access denied" gives "Failed: Access denied".
        /// </summary>
        public string Settings_RegisterFailed  => "Failed: ";
        public string Settings_UnregisterSuccess => "Unregistered.";
        public string Settings_FileAssocNote   => "Applies to the current Windows user only. On a shared PC, each user must register separately.";
        public string Settings_SelectCacheDialog => "Select cache folder";

        // Status
        public string Status_Loading_Fmt        => "Loading {0}…";
        public string Status_ImagesCached_Fmt   => "{0} images (cached)";
        public string Status_Scanning_Fmt       => "Scanning… {0} images";
        /// <summary>
        /// Three slots in the order count, first-load milliseconds, full-load milliseconds. For
        /// example, 1200, 85 and 940 give "1200 images (first: 85 ms, full: 940 ms)".
        /// </summary>
        public string Status_ImagesTimed_Fmt    => "{0} images (first: {1} ms, full: {2} ms)";
        public string Status_ImagesUpdated_Fmt  => "{0} images (updated)";
        /// <summary>
        /// Two spaces sit on each side of the arrow. Status_DeletedMultiple_Fmt keeps the same
        /// spacing, so both read alike.
        /// </summary>
        public string Status_DeletedSingle_Fmt   => "Deleted: {0}  →  Recycle Bin";
        public string Status_DeletedMultiple_Fmt => "Deleted {0} files  →  Recycle Bin";
        /// <summary>
        /// {0} is the number deleted and {1} the number kept. For example, 5 and 2 give "Deleted 5,
        /// kept 2".
        /// </summary>
        public string Status_DeletedMixed_Fmt    => "Deleted {0}, kept {1}";
        public string Status_Decoding            => "decoding…";
        public string Status_DecodeFailed        => "⚠ decode failed";
        public string Status_DecodeTimeout_Fmt  => "Decode timeout: {0}";
        public string Status_DecodeError_Fmt    => "Decode error: {0}";
        public string Status_RawNoJpeg_Fmt      => "RAW has no usable embedded JPEG: {0}";
        public string Status_CodecMissing       => "HEIC codec missing — install “HEIF Image Extensions” + “HEVC Video Extensions” from the Microsoft Store";
        public string Status_ImageCopied         => "image copied (clipboard)";
        public string Status_PathCopied          => "path copied (clipboard)";
        public string Status_ClipboardError_Fmt => "Clipboard error: {0}";
        public string Status_SelectedSuffix_Fmt => "{0} selected";
        /// <summary>
        /// Four slots: action, done, total, queued. For example, "Pick", 3, 10 and 2 give "⟳ Pick
        /// 3/10 · 2 queued". The simple variant on the next line omits the queued count.
        /// </summary>
        public string Status_BatchProgress_Fmt      => "⟳ {0} {1}/{2} · {3} queued";
        public string Status_BatchProgressSimple_Fmt => "⟳ {0} {1}/{2}";
        public string Status_BatchResultSingle_Fmt  => "{0}: {1} · Ctrl+Z to undo";
        /// <summary>
        /// {0} is the action and {1} the file count, for example "Rate 3★: 8 files · Ctrl+Z to
        /// undo". The single-file variant puts its second slot where the count would be.
        /// </summary>
        public string Status_BatchResultMultiple_Fmt=> "{0}: {1} files · Ctrl+Z to undo";
        public string Status_Undone_Fmt             => "Undone: {0}";
        /// <summary>
        /// {0} is the action and {1} the file count. For example, "Pick" and 6 give "Undone: Pick
        /// on 6 files".
        /// </summary>
        public string Status_UndoneMultiple_Fmt    => "Undone: {0} on {1} files";
        public string Status_StartupError_Fmt     => "Startup error: {0}";
        public string Status_OpeningRoot_Fmt      => "Opening {0} …";
        public string Status_RootUnavailable_Fmt  => "Not reachable: {0}";
        public string Status_XmpWriteErrors_Fmt => "Write error: {0} rating(s) not saved";
        public string Status_FitSuffix         => "fit";
        public string Status_CachedSuffix      => "cached";
        public string Status_FullResLoading    => "loading full-res…";
        public string Status_FullResSuffix     => "full-res";
        public string Status_SearchHiddenByFilter => "Match hidden by active filter";
        public string Status_ReadingRatings_Fmt => "Reading ratings… {0}/{1}";
        /// <summary>
        /// Adds a third slot for the match count. For example, 120, 500 and 7 give "Reading
        /// ratings… 120/500 (7 matches)".
        /// </summary>
        public string Status_ReadingRatingsWithMatches_Fmt => "Reading ratings… {0}/{1} ({2} matches)";

        // Human verb names for the confirmation dialog title
        public string Verb_ClearRating  => "Clear rating";
        /// <summary>
        /// The star follows the slot directly, so 4 gives "Rate 4★".
        /// </summary>
        public string Verb_Rate_Fmt     => "Rate {0}★";
        public string Verb_ClearLabel   => "Clear label";
        public string Verb_Label_Fmt    => "Label {0}";
        public string Verb_Pick         => "Pick";
        public string Verb_Reject       => "Reject";
        /// <summary>
        /// The verb reads "Paste style", while the confirmation texts above say "Apply look". Each
        /// is its own literal.
        /// </summary>
        public string Verb_ApplyLook    => "Paste style";
        public string Verb_RemoveEdit   => "Remove edit";
        public string Verb_ClearFlags   => "Clear flags";

        // License / FTU
        public string License_AppTitle                  => "FlashView";
        /// <summary>
        /// The two \n sequences insert a blank line between the notice and the thanks.
        /// </summary>
        public string License_ExpiredMessage            => "Test license expired.\n\nThank you — please download a new version.";
        /// <summary>
        /// In this plural form, {0} is the number of days and {1} the date. In the singular form on
        /// the next line, the day count is fixed at 1 and {0} is the date. Passing the plural
        /// arguments to the singular string would therefore put the day count where the date
        /// belongs.
        /// </summary>
        public string License_WarningDays_Fmt           => "Test build expires in {0} days ({1})";
        public string License_WarningDay_Fmt            => "Test build expires in 1 day ({0})";
        public string License_UnhandledError_Fmt        => "Unhandled UI error: {0}";
        public string License_Buy                       => "Buy";
        public string About_TrialTermsLink              => "Terms of Use";
        /// <summary>
        /// The only member here that reads as a short code rather than a sentence or label.
        /// </summary>
        public string LangCode                          => "en";

        // License key-entry dialog
        public string License_KeyEntry_Title       => "Activate license";
        public string License_KeyEntry_Prompt      => "Please enter the license key you received by email.";
        public string License_KeyEntry_KeyLabel    => "Key";
        /// <summary>
        /// A hint mask shown in the key field. Its letters are literal characters, not a pattern
        /// that is checked.
        /// </summary>
        public string License_KeyEntry_KeyPlaceholder => "FV-XXXX-XXXX-XXXX-XXXX";
        public string License_KeyEntry_Activate    => "Activate";
        public string License_KeyEntry_Activating  => "Activating ...";
        /// <summary>
        /// A shorter wording than License_Result_InvalidKeyFormat two lines below, which covers the
        /// same kind of problem.
        /// </summary>
        public string License_KeyEntry_InvalidFormat => "Invalid format.";
        public string License_Result_Success_Fmt              => "License activated for {0}.";
        public string License_Result_InvalidKeyFormat         => "Key format is invalid.";
        public string License_Result_NotFound                 => "Key is invalid or unknown.";
        public string License_Result_ForceBudgetExhausted     => "Activation budget for this year is exhausted. Please contact support.";
        public string License_Result_Revoked_Fmt              => "License has been revoked ({0}).";
        public string License_Result_Expired                  => "License has expired.";
        public string License_Result_NetworkError             => "Could not reach server. Please try again later.";
        public string License_Result_ServerError              => "Server error. Please try again later.";
        public string License_Result_UnexpectedResponse       => "Unexpected server response.";
        public string License_SlotBusy_Title                  => "License already active";
        /// <summary>
        /// A complete question with its consequence; the action button text follows as
        /// License_SlotBusy_ForceButton.
        /// </summary>
        public string License_SlotBusy_Message                => "This license is currently active on another machine. Move the activation to this machine? The other machine will lose access.";
        public string License_SlotBusy_ForceButton            => "Move to this machine";

        // Lockout screen + window title
        public string License_Lockout_Title                   => "License required";
        public string License_Lockout_DemoExpired_Fmt         => "The {0}-day trial has expired.";
        public string License_Lockout_TimedExpired_Fmt        => "The press license expired on {0}.";
        public string License_Lockout_Revoked_Fmt             => "This license has been revoked ({0}).";
        public string License_Lockout_InvalidCert             => "License data is corrupted. Please re-activate.";
        public string License_Lockout_IdentityMismatch        => "The license has been activated on another machine.";
        /// <summary>
        /// The \n splits the message into two lines. The {0} slot sits between "v" and ".x", so 3
        /// gives "v3.x".
        /// </summary>
        public string License_Lockout_MajorMismatch_Fmt       => "This FlashView version requires a newer license.\nYour current license is for v{0}.x.";
        public string License_Lockout_EnterKey                => "Enter key";
        public string License_Lockout_Reactivate              => "Reactivate here";
        public string License_Lockout_Quit                    => "Quit";

        // About license block
        public string License_About_RegisteredFor_Fmt         => "Registered for {0}";
        public string License_About_Lifetime_Fmt              => "Lifetime license for v{0}.x";
        public string License_About_TimedActive_Fmt           => "Press license valid until {0}";
        /// <summary>
        /// Pairs with License_About_DemoDay, which covers exactly one day with no slot.
        /// </summary>
        public string License_About_Demo_Fmt                  => "Demo: {0} days remaining";
        public string License_About_DemoDay                   => "Demo: 1 day remaining";
        public string License_About_DemoExpired               => "Demo expired";
        public string License_About_TimedExpired              => "Press license expired";

        // Edit (Pro UI) + licence editions
        public string Main_Edit                  => "Edit";
        public string Main_Edit_Tooltip          => "Edit image — crop, exposure, colour (E)";
        public string License_Edition_Pro           => "FlashView Pro";
        public string License_Edition_Standard      => "FlashView Standard";
        /// <summary>
        /// Joins two texts with an em dash. For example, the edition name and a status line give
        /// "FlashView Pro — Demo: 5 days remaining".
        /// </summary>
        public string License_About_Edition_Fmt     => "{0} — {1}";
        public string License_EditIsPro             => "Editing is part of FlashView Pro.";
        public string License_EditIsProTooltip      => "Editing is part of FlashView Pro. Existing edits stay visible.";

        // License release
        public string License_Release_Button          => "Release license";
        public string License_Release_Confirm_Title   => "Release license?";
        /// <summary>
        /// The two literals are joined with + at compile time into one constant string. The
        /// trailing space at the end of the first piece keeps "can" and "then" apart.
        /// </summary>
        public string License_Release_Confirm_Message => "This machine will be deregistered. The license (from your license-key email) can " +
                                                          "then be activated on another machine. The demo trial will not be reset.";
        public string License_Release_Success         => "License released.";
        public string License_Release_Failure_Fmt     => "Release failed: {0}";

        // Update
        public string Update_DialogTitle              => "FlashView update";
        public string Update_OptionalMessage_Fmt      => "Version {0} is available.";
        /// <summary>
        /// The \n breaks the message after the first sentence. {0} is the running version and {1}
        /// the new one, in that order.
        /// </summary>
        public string Update_ForceMessage_Fmt         => "This version ({0}) is no longer supported.\nPlease download the new version {1}.";
        public string Update_InstallNow               => "Update & restart";
        /// <summary>
        /// The percent sign follows the slot with no space, so 42 gives "Downloading update… 42%".
        /// Update_Downloading on the next line is the form with no number.
        /// </summary>
        public string Update_Downloading_Fmt          => "Downloading update… {0}%";
        public string Update_Downloading              => "Downloading update…";
        public string Update_Verifying                => "Verifying signature…";
        public string Update_Installing               => "Installing…";
        public string Update_Failed                   => "Update failed. Open the download page?";
        /// <summary>
        /// Three literals are joined into one constant, and the \n at the end of the first two
        /// pieces puts each sentence on its own line. {0} is the available version and {1} the
        /// licence version number placed before ".x".
        /// </summary>
        public string Update_UpgradeAvailableMessage_Fmt =>
            "Version {0} is available.\n" +
            "Your license does not cover this version — it requires an upgrade to a v{1} license.\n" +
            "Open the download page?";
        public string Update_CheckButton              => "Check for updates";
        public string Update_CheckInProgress          => "Checking…";
        public string Update_UpToDate                 => "Up to date";

        // Bench-Mode
        public string Bench_Title                     => "FlashView Bench";
        /// <summary>
        /// The folder path is plain text in the message and is not used to find any files.
        /// </summary>
        public string Bench_Running                   => "Benchmark running… see bench/results/";

        // Search
        public string Search_Placeholder         => "Folder or filename…";
        public string Search_Folders             => "Folders";
        public string Search_Files               => "Files";
        /// <summary>
        /// One slot for the minimum length. For example, 3 gives "Type at least 3 characters".
        /// </summary>
        public string Search_Hint_MinChars_Fmt   => "Type at least {0} characters";
        public string Search_Hint_NoMatch        => "No matches";
        public string Search_AndMore_Fmt         => "… and {0} more";
        public string Search_SelectInGrid        => "Select";
        public string Search_FilterInGrid        => "Filter";
        public string Search_SelectedCount_Fmt   => "{0} selected";

        // Slideshow
        public string Slideshow_PlayTooltip     => "Start slideshow (S)";
        public string Slideshow_PauseTooltip    => "Pause slideshow (S)";
        public string Slideshow_ExitTooltip     => "Exit slideshow (Esc)";
        /// <summary>
        /// A space separates the number from the unit, so 5 gives "5 s".
        /// Settings_SlideshowInterval_Tooltip further down states the 1–30 s range as fixed text,
        /// so neither string limits the value.
        /// </summary>
        public string Slideshow_SpeedLabel_Fmt  => "{0} s";
        public string Slideshow_SpeedTooltip    => "Seconds per image";
        public string Slideshow_HelpKeyDescription => "Slideshow play/pause";
        public string Settings_SlideshowInterval => "Slideshow interval";
        public string Settings_SlideshowInterval_Tooltip => "Seconds per image in slideshow mode (1–30 s)";
    }
}
