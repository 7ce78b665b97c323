/*
 * Supplies the German text for the user-visible strings the app reads through IStrings: button and
 * menu labels, tooltips, confirmation and license dialogs, status-bar messages, help entries and
 * keyboard-shortcut captions. Each member is an expression-bodied property that returns a constant
 * literal, so the class keeps no state and every read of a property yields the same text. Entries
 * containing {0}, {1} and so on are composite format templates that callers fill with
 * string.Format-style arguments. Entries without placeholders are shown as they are. Callers pass
 * the same arguments whichever IStrings they hold, so a placeholder dropped or renumbered here
 * silently loses a value or makes formatting throw a FormatException.
 */
namespace FlashView.App.Localization;

/// <summary>
/// German implementation of IStrings with no fields and no constructor logic, so a single instance
/// can serve the whole UI. Being internal, it can only be created inside this assembly. Several
/// names lack the _Fmt suffix yet still contain {0}, for example Filter_NameTooltip_Only and the
/// Import_Template_* messages, so the suffix alone does not tell whether a string needs formatting.
/// </summary>
internal sealed class StringsDe : IStrings
{
    public string Common_OK => "OK";
    public string Common_Cancel => "Abbrechen";
    /// <summary>
    /// The trailing "…" is the single Unicode ellipsis character, not three periods. The same
    /// character marks other labels in this class that open a dialog or a further step, such as
    /// Main_RecentRoots_BrowseNew and Import_MenuItem.
    /// </summary>
    public string Common_About => "Über…";
    public string Common_Close => "Schließen";

    public string About_Title => "Über FlashView";
    public string About_VersionPrefix => "Version ";
    /// <summary>
    /// Takes two arguments that fill, in order, the two slots after the © sign. The sentence after
    /// them is fixed text.
    /// </summary>
    public string About_Copyright_Fmt => "© {0} {1}. Alle Rechte vorbehalten.";
    /// <summary>
    /// The German low-high quotation marks „ and “ are ordinary characters inside the C# literal
    /// and need no escaping, unlike an ASCII double quote.
    /// </summary>
    public string About_Disclaimer => "FlashView wird „wie besehen“ ohne Gewährleistung bereitgestellt. Einzelheiten regeln die Nutzungsbedingungen.";
    /// <summary>
    /// {0} is inserted exactly as passed, so any date formatting has to happen in the caller before
    /// the call.
    /// </summary>
    public string About_LicenseValidUntil_Fmt => "Testversion — gültig bis {0}";

    public string Confirm_Title => "Bestätigen";
    public string Confirm_Continue => "Fortfahren?";
    /// <summary>
    /// Used when exactly one file is affected. Confirm_DeleteMultiple_Fmt below covers larger
    /// counts, and the caller chooses between the two.
    /// </summary>
    public string Confirm_DeleteSingle => "Diese Datei in den Papierkorb verschieben?";
    /// <summary>
    /// With a count of 3 this reads "3 Dateien in den Papierkorb verschieben?". The plural noun is
    /// fixed, so it reads correctly only for counts above one.
    /// </summary>
    public string Confirm_DeleteMultiple_Fmt => "{0} Dateien in den Papierkorb verschieben?";
    public string Confirm_DeleteTitle => "In den Papierkorb";
    public string Confirm_DeleteButton => "Löschen";
    public string Confirm_RemoveEdits_Fmt => "Bearbeitungen von {0} Bildern entfernen?";
    public string Confirm_RemoveEditsButton => "Entfernen";
    /// <summary>
    /// {0} is the number of images that will receive the look. Confirm_ApplyLookReplaces_Fmt and
    /// Confirm_ApplyLookKeeps form the follow-up detail lines of the same confirmation.
    /// </summary>
    public string Confirm_ApplyLook_Fmt => "Look auf {0} Bilder anwenden?";
    /// <summary>
    /// {0} counts only the images that already carry a look. With 4 it reads "Bei 4 wird ein
    /// vorhandener Look ersetzt."
    /// </summary>
    public string Confirm_ApplyLookReplaces_Fmt => "Bei {0} wird ein vorhandener Look ersetzt.";
    public string Confirm_ApplyLookKeeps => "Zuschnitt, Winkel und Schwärzungen bleiben erhalten.";
    public string Confirm_ApplyLookButton => "Anwenden";
    /// <summary>
    /// Closes a shortened list. With 7 remaining items it reads "… und 7 weitere". The text is
    /// identical to Search_AndMore_Fmt.
    /// </summary>
    public string Confirm_AndMore_Fmt => "… und {0} weitere";
    public string Confirm_BatchTitle => "Auf Auswahl anwenden";
    /// <summary>
    /// Takes two arguments, {0} the action text and {1} the file count. With "Pick" and 12 it reads
    /// "Pick auf 12 Dateien anwenden?".
    /// </summary>
    public string Confirm_BatchQuestion_Fmt => "{0} auf {1} Dateien anwenden?";
    /// <summary>
    /// The detail line promises that the batch change can be undone with Strg+Z, which matches
    /// Undo_Gesture further down.
    /// </summary>
    public string Confirm_BatchDetail => "Dies ändert die XMP-Metadaten jeder Datei. Kann mit Strg+Z rückgängig gemacht werden.";
    public string Confirm_BatchApply => "Anwenden";

    public string Main_Open => "Öffnen";
    /// <summary>
    /// The shortcut shown in parentheses is display text only. Key handling does not read it.
    /// </summary>
    public string Main_Open_Tooltip => "Stammordner öffnen (Strg+O)";
    public string Main_RecentRoots_Tooltip => "Zuletzt geöffnet";
    public string Main_RecentRoots_Empty => "(keine zuletzt geöffneten)";
    public string Main_RecentRoots_Clear => "Verlauf löschen";
    public string Main_RecentRoots_BrowseNew => "Anderen Ordner öffnen…";
    public string Main_Recursive => "Rekursiv";
    /// <summary>
    /// Describes the recursion toggle that goes with Main_Recursive. Main_Depth_Tooltip says the
    /// grouping depth is a separate setting, so the two labels describe independent controls.
    /// </summary>
    public string Main_Recursive_Tooltip => "Alle Unterordner einbeziehen, ohne Tiefenbegrenzung.";
    public string Main_Depth => "Gruppen-Tiefe";
    /// <summary>
    /// Lists the grouping levels the depth control offers: 0 shows a flat grid, 1 groups by year,
    /// and 2 groups by year and then shoot.
    /// </summary>
    public string Main_Depth_Tooltip => "Tiefe der Sortier-Gruppen im Grid (0 = flach, 1 = Jahr, 2 = Jahr/Shoot). Hat keinen Einfluss auf die Rekursion.";
    /// <summary>
    /// The three RAW filter labels and the three tooltips after them describe a cycle: all formats,
    /// then without RAW, then RAW only, then back to all. Each tooltip names both the current state
    /// and the state a click moves to, so the text has to follow that order.
    /// </summary>
    public string Main_RawFilter_Show => "alles";
    public string Main_RawFilter_Hide => "ohne RAW";
    public string Main_RawFilter_Only => "nur RAW";
    public string Main_RawFilter_Tooltip_Show => "Alle Formate sichtbar — Klick blendet RAW aus (Umschalt+J)";
    public string Main_RawFilter_Tooltip_Hide => "RAW ausgeblendet — Klick zeigt nur RAW (Umschalt+J)";
    public string Main_RawFilter_Tooltip_Only => "Nur RAW sichtbar — Klick zeigt wieder alle Formate (Umschalt+J)";
    public string Grid_CloudOnly_Label => "Cloud";
    /// <summary>
    /// Explains the cloud badge shown by Grid_CloudOnly_Label: the file has no local thumbnail, and
    /// opening it triggers the download.
    /// </summary>
    public string Grid_CloudOnly_Tooltip => "Datei liegt nur in der Cloud — kein lokales Thumbnail. Klick öffnet das Bild und lädt es dabei herunter.";
    public string Grid_CodecMissing_Label => "HEIC-Codec fehlt";
    /// <summary>
    /// Tells the user which two system image extensions to install from the store so HEIC/HEIF
    /// files can be decoded. Status_CodecMissing repeats the same advice in the status bar.
    /// </summary>
    public string Grid_CodecMissing_Tooltip => "Zum Anzeigen von HEIC/HEIF im Microsoft Store „HEIF-Bilderweiterungen“ und „HEVC-Videoerweiterungen“ installieren.";
    public string Main_Folders => "Ordner";
    /// <summary>
    /// The middle dot "·" separates two shortcuts here, Umschalt+T to toggle the panel and T to
    /// focus it. The filter tooltips further down use the same separator between the current state
    /// and the click action.
    /// </summary>
    public string Main_Folders_Tooltip => "Ordnerpanel ein/aus (Umschalt+T) · Fokus (T)";
    public string Main_Grid => "Grid";
    public string Main_Grid_Tooltip => "Grid (G)";
    public string Main_Loupe => "Loupe";
    public string Main_Loupe_Tooltip => "Loupe (L)";

    public string Main_Help_Tooltip => "Hilfe (F1 oder ?)";
    public string Main_Settings_Tooltip => "Einstellungen";
    public string Main_About_Tooltip => "Über FlashView";
    public string Main_OpenFolderButton => "Bildordner öffnen…";
    public string Main_OpenMyPicturesButton => "Eigene Bilder";
    public string Main_OnboardingTagline => "Schneller Blick durch große Foto-Archive — JPEG, CR3, NEF, ARW. Wähle einen Bildordner.";
    public string Main_Empty_RecentsHeader => "Zuletzt geöffnet";
    public string Welcome_QuickStartHeader => "Schnell loslegen";
    public string Welcome_KeyGridLoupe => "Grid / Loupe wechseln";
    public string Welcome_KeyTree => "Ordner-Tree fokussieren";
    public string Welcome_KeyHelp => "Alle Tastenkürzel";
    public string Welcome_KeyNav => "Navigation";
    public string Welcome_KeyRate => "Bewerten (oder ★-Bar)";

    public string Onboarding_Step1_Title => "Willkommen bei FlashView";
    /// <summary>
    /// The three onboarding steps, Step1 to Step3, name the tree, grid and loupe views with their
    /// keys T, G and L. Onboarding_StepCounter_Fmt counts through these steps.
    /// </summary>
    public string Onboarding_Step1_Body => "FlashView hat drei Ansichten: Ordner-Tree (T), Bilder-Grid mit Thumbnails (G) und Einzelbild-Loupe (L). Wechseln per Taste oder Klick in der Toolbar oben.";
    public string Onboarding_Step2_Title => "Filter oben — Bewerten unten";
    public string Onboarding_Step2_Body => "▽ Filter oben schränkt das Grid ein. ★ rechts in der Toolbar (oder Taste R) öffnet die Bewertungs-Leiste am Bildrand.";
    public string Onboarding_Step3_Title => "Alle Tasten";
    public string Onboarding_Step3_Body => "Der ?-Button rechts (oder F1) zeigt alle Tastenkürzel. Bewerten 0-5, Farben 6-9/V, Pick/Reject P/X.";
    public string Onboarding_Step3_Optional => "Bewerten ist optional — FlashView funktioniert auch als reiner Bildviewer.";
    public string Onboarding_Next => "Weiter →";
    public string Onboarding_Done => "Fertig";
    public string Onboarding_Skip => "Tour überspringen";
    /// <summary>
    /// Takes the current step and the total. With 2 and 3 it reads "Schritt 2 / 3".
    /// </summary>
    public string Onboarding_StepCounter_Fmt => "Schritt {0} / {1}";

    public string Settings_OnboardingHeader => "Welcome-Tour";

    public string Settings_TabDisplay => "Anzeige";
    public string Settings_TabGeneral => "Allgemein";

    public string Settings_FolderHeader => "Ordner";

    public string Settings_SlideshowHeader => "Slideshow";
    public string Settings_MetadataHeader => "Farb-Labels";
    public string Settings_ColorLabelFormat => "Farb-Bewertungen kompatibel mit:";
    public string Settings_ColorLabelFormat_Lightroom => "Lightroom (deutsche Lokalisierung)";
    /// <summary>
    /// This is one of exactly two compatibility choices for colour labels, and
    /// Settings_ColorLabelFormat_Lightroom above is the other. Settings_ColorLabelFormat_Tooltip
    /// tells the user to switch when labels show up as a white flag in another app.
    /// </summary>
    public string Settings_ColorLabelFormat_Universal => "Bridge / digiKam / englische Tools";
    public string Settings_ColorLabelFormat_Tooltip => "Wenn deine Farb-Bewertungen in Lightroom oder einer anderen App als weiße Fahne erscheinen, hier umstellen.";
    public string Settings_ThumbResolution => "Thumbnail:";
    public string Settings_ThumbResolution_Standard => "Standard";
    public string Settings_ThumbResolution_Performance => "Performance";
    public string Settings_ThumbResolution_HiRes => "Hi-Res";
    /// <summary>
    /// Gives the pixel sizes behind the three thumbnail choices: Performance is 320 px, Standard is
    /// 480 px and Hi-Res is 640 px. The \" escapes produce ASCII double quotes that close the
    /// German opening quote „, unlike the typographic “ used elsewhere.
    /// </summary>
    public string Settings_ThumbResolution_Tooltip => "Auflösung der Grid-Vorschauen. „Performance\" (320 px) ist sparsam für ältere Rechner; „Standard\" (480 px) ist die Default-Schärfe; „Hi-Res\" (640 px) ist am schärfsten und braucht mehr RAM und Disk.";

    public string Settings_RestartFTU => "Tour wiederholen";
    /// <summary>
    /// Says the reset takes effect on the next folder open, when the three-step tour from the
    /// Onboarding_* strings runs again.
    /// </summary>
    public string Settings_RestartFTU_Tooltip => "Setzt die Welcome-Tour zurück. Beim nächsten Folder-Open läuft die 3-Schritt-Sequenz wieder.";
    public string Settings_RestartFTU_Confirmation => "Zurückgesetzt.";
    public string Main_OrPressCtrlO => "oder Strg+O drücken";
    public string Main_NoImagesMatchFilter => "Keine Bilder entsprechen dem Filter.";
    public string Main_ClearFilter => "Filter zurücksetzen";
    public string Main_Loading => "Lade…";
    public string Main_SelectRootDialog => "Stammordner auswählen";

    public string Filter_Label => "Filter";
    /// <summary>
    /// Filter_BarTooltip and Rate_BarTooltip together separate the two bars: the upper one only
    /// narrows what the grid shows, and the lower one writes a rating to the current image.
    /// </summary>
    public string Filter_BarTooltip => "Filtert die im Grid angezeigten Bilder — bewertet sie nicht.";
    public string Rate_Label => "Bewerten";
    /// <summary>
    /// Lists the rating keys: 0–5 for stars, 6–9 and V for colours, and X and U for the pick/reject
    /// group, matching Onboarding_Step3_Body.
    /// </summary>
    public string Rate_BarTooltip => "Bewertet das aktuelle Bild — auch per Tasten 0–5, 6–9, V, X, U.";

    public string Main_RateBar_Tooltip => "Bewertungs-Leiste ein/aus (R)";
    public string Help_ToggleRatingBar => "Bewertungs-Leiste ein/aus";
    public string Filter_AtLeast => "Filter: Mindestens";
    public string Filter_Exact => "Filter: Exakt";
    public string Filter_AtMost => "Filter: Höchstens";
    public string Filter_Unrated => "Filter: Ohne Bewertung";
    public string Filter_Star1 => "Filter: 1 Stern";
    public string Filter_Star2 => "Filter: 2 Sterne";
    public string Filter_Star3 => "Filter: 3 Sterne";
    public string Filter_Star4 => "Filter: 4 Sterne";
    public string Filter_Star5 => "Filter: 5 Sterne";
    public string Filter_ColorRed => "Filter: Rot";
    public string Filter_ColorYellow => "Filter: Gelb";
    public string Filter_ColorGreen => "Filter: Grün";
    public string Filter_ColorBlue => "Filter: Blau";
    public string Filter_ColorPurple => "Filter: Violett";
    public string Filter_OnlyPicks => "Filter: Nur Picks";
    /// <summary>
    /// The three reject tooltips describe a cycle: Off shows everything, Only shows just rejected
    /// images, Hide hides them, and a click from Hide turns the filter off again.
    /// </summary>
    public string Filter_RejectTooltip_Off => "Abgelehnte: alle sichtbar · Klick: nur Abgelehnte zeigen";
    public string Filter_RejectTooltip_Only => "Abgelehnte: nur diese · Klick: Abgelehnte ausblenden";
    public string Filter_RejectTooltip_Hide => "Abgelehnte: ausgeblendet · Klick: Filter aus";
    public string Filter_EditLabel => "bearbeitet";
    public string Filter_OriginalsLabel => "Originale";
    /// <summary>
    /// Takes one name. With a given name X, Filter_NameOnly_Fmt reads "nur X" and
    /// Filter_NameHide_Fmt reads "kein X".
    /// </summary>
    public string Filter_NameOnly_Fmt => "nur {0}";
    public string Filter_NameHide_Fmt => "kein {0}";
    /// <summary>
    /// The three edit-filter tooltips form a cycle: off, then edited only, then originals only,
    /// then off again.
    /// </summary>
    public string Filter_EditTooltip_Off => "Bearbeitete: alle sichtbar · Klick: nur Bearbeitete zeigen";
    public string Filter_EditTooltip_Only => "Bearbeitete: nur diese · Klick: Originale zeigen";
    public string Filter_EditTooltip_Originals => "Originale: alles unbearbeitet · Klick: Filter aus";
    /// <summary>
    /// {0} appears twice. string.Format fills both slots from the same first argument, so one
    /// argument is enough. Filter_NameTooltip_HideBackToOnly works the same way.
    /// </summary>
    public string Filter_NameTooltip_Only => "nur {0} · Klick: {0} ausblenden";
    public string Filter_NameTooltip_HideBackToOnly => "{0} ausgeblendet · Klick: nur {0} zeigen";
    public string Filter_Clear => "Zurücksetzen";
    public string Filter_NoRaw => "kein RAW";
    public string Filter_OnlyRaw => "nur RAW";
    /// <summary>
    /// The shortcuts Umschalt+D here and Umschalt+E on the next line are display text for the date
    /// and EXIF filter popups.
    /// </summary>
    public string Filter_DateTooltip => "Filter: Datum (Umschalt+D)";
    public string Filter_ExifTooltip => "Filter: EXIF (Umschalt+E)";
    public string Filter_ExifCamera => "Kamera";
    public string Filter_ExifLens => "Objektiv";
    public string Filter_ExifArtist => "Fotograf";
    public string Filter_ExifIso => "ISO";
    public string Filter_ExifAperture => "Blende";
    public string Filter_ExifShutter => "Verschluss";
    public string Filter_ExifFocal => "Brennweite";
    public string Filter_ExifReset => "EXIF zurücksetzen";
    public string Filter_DateFrom => "Von";
    public string Filter_DateTo => "Bis";
    public string Filter_DatePresetsLabel => "Schnellauswahl:";
    public string Filter_DatePresetToday => "Heute";
    /// <summary>
    /// The four date presets are today, the last 7 days, the last 30 days and the current year.
    /// Only their captions are here, and the date arithmetic happens wherever the presets are
    /// handled.
    /// </summary>
    public string Filter_DatePresetLast7 => "Letzte 7 Tage";
    public string Filter_DatePresetLast30 => "Letzte 30 Tage";
    public string Filter_DatePresetYear => "Dieses Jahr";
    public string Filter_DateReset => "Datum zurücksetzen";

    public string Export_Title => "Exportieren";
    /// <summary>
    /// With 25 it reads "25 Bilder werden exportiert".
    /// </summary>
    public string Export_HeaderCount_Fmt => "{0} Bilder werden exportiert";
    public string Export_TargetLabel => "Zielordner";
    public string Export_Browse => "Durchsuchen…";
    public string Export_NameOriginal => "Originalnamen behalten";
    public string Export_NamePrefix => "Umbenennen (Präfix + Nummer)";
    public string Export_PrefixLabel => "Präfix";
    public string Export_ResizeCheck => "Verkleinern auf lange Kante (px)";
    public string Export_QualityLabel => "JPEG-Qualität";
    public string Export_PreviewLabel => "Beispiel:";
    public string Export_Run => "Exportieren";
    public string Export_Cancel => "Abbrechen";
    public string Export_SelectTargetTitle => "Zielordner wählen";
    public string Export_Tooltip => "Auswahl/Filter exportieren (Strg+E)";
    /// <summary>
    /// Takes the finished count and the total. With 12 and 40 it reads "Exportiere… 12/40".
    /// </summary>
    public string Export_Progress_Fmt => "Exportiere… {0}/{1}";
    /// <summary>
    /// Takes three counts in order: exported, renamed and failed. With 40, 3 and 1 it reads
    /// "Export: 40 exportiert · 3 umbenannt · 1 Fehler".
    /// </summary>
    public string Export_Summary_Fmt => "Export: {0} exportiert · {1} umbenannt · {2} Fehler";
    public string Export_Cancelled => "Export abgebrochen";

    public string Menu_Slideshow => "Diashow";
    public string Export_Gesture => "Strg+E";

    public string Import_Title => "Von Karte importieren";
    public string Import_Header => "Karten-Import";
    public string Import_SourceLabel => "Quelle (Karte oder Ordner)";
    public string Import_TargetLabel => "Zielordner";
    public string Import_SelectSourceTitle => "Quelle wählen";
    /// <summary>
    /// JJJJ, MM and TT are the German year, month and day letters, shown only as a hint of the
    /// folder layout the option produces.
    /// </summary>
    public string Import_NestYear => "Jahresordner (JJJJ)";
    public string Import_NestDate => "Datumsordner (JJJJ-MM-TT)";
    public string Import_FolderSchemeLabel => "Ordner";
    public string Import_SplitByDay => "Ein Ordner pro Aufnahmetag";
    /// <summary>
    /// Explains the option that lets a shooting day begin at 04:00, so photos taken shortly after
    /// midnight are filed with the previous day.
    /// </summary>
    public string Import_DayStart4 => "Tag beginnt um 04:00 (Nachtaufnahmen)";
    public string Import_Rename => "Dateien umbenennen";
    public string Import_TokenTooltip => "Platzhalter einfügen";
    /// <summary>
    /// With 3 it reads "3 Aufnahmetage".
    /// </summary>
    public string Import_DayCount_Fmt => "{0} Aufnahmetage";
    /// <summary>
    /// {0} sits inside German quotation marks and receives the piece of template text that has no
    /// closing brace.
    /// </summary>
    public string Import_Template_Unclosed => "Klammer nicht geschlossen: „{0}“";
    /// <summary>
    /// The literal "{}" is meant to be shown as text. Passing this string through string.Format
    /// would throw a FormatException, because an empty brace pair is not a valid format item, so it
    /// has to be displayed unformatted.
    /// </summary>
    public string Import_Template_Empty => "Leerer Platzhalter „{}“";
    /// <summary>
    /// {0} receives the rejected time token. The message explains why a time token is refused in a
    /// folder name (it would produce a folder per second) and that only year, month and day tokens
    /// are allowed.
    /// </summary>
    public string Import_Template_NoTime => "{0} ist eine Uhrzeit — das ergäbe einen Ordner pro Sekunde. Erlaubt sind Jahr, Monat und Tag.";
    public string Import_Template_Unknown => "Unbekannter Platzhalter {0}";
    /// <summary>
    /// Covers a filename token used in the folder pattern. Import_Template_NoCounter below covers a
    /// counter token, and both fill {0} with the offending token.
    /// </summary>
    public string Import_Template_NoFileName => "{0} gehört in das Datei-Muster, nicht in den Ordnernamen — es ergäbe einen Ordner pro Bild.";
    public string Import_Template_NoCounter => "{0} gehört in das Datei-Muster, nicht in den Ordnernamen.";
    public string Import_PatternLabel => "Muster";
    public string Import_Pattern_Empty => "Das Muster ergibt einen leeren Dateinamen.";
    /// <summary>
    /// The braces in {filename} and {###} are literal text for the user. Formatting this string
    /// with string.Format would throw a FormatException, so it has to be shown as is, and the same
    /// applies to Import_Pattern_CounterWarning.
    /// </summary>
    public string Import_Pattern_NotUnique => "Das Muster braucht {filename} oder einen Zähler wie {###} — sonst heißen mehrere Aufnahmen gleich und eine davon wird beim Kopieren übersprungen.";
    /// <summary>
    /// Warns that without {filename} the counter follows the file order on the card, so deleting
    /// shots in the camera between two imports shifts the numbers and produces duplicates.
    /// </summary>
    public string Import_Pattern_CounterWarning => "Ohne {filename} hängen die Nummern an der Reihenfolge auf der Karte. Wird zwischen zwei Importen in der Kamera gelöscht, verschieben sie sich und der zweite Import legt Dubletten an.";
    public string Import_ShootName => "Bezeichnung (optional)";
    /// <summary>
    /// The required variant of Import_ShootName. Which of the two is shown depends on whether the
    /// chosen folder scheme needs a shoot name.
    /// </summary>
    public string Import_ShootName_Required => "Bezeichnung (erforderlich)";
    public string Import_Verify => "Kopie verifizieren (Hash)";
    public string Import_Eject => "Karte nach Import auswerfen";
    public string Import_PreviewLabel => "Ziel:";
    public string Import_Run => "Importieren";
    public string Import_MenuItem => "Von Karte importieren…";
    public string Import_Tooltip => "Von Karte importieren (Strg+I)";
    public string Import_Gesture => "Strg+I";
    public string Import_Progress_Fmt => "Importiere… {0}/{1}";
    /// <summary>
    /// Takes copied, skipped and failed counts, in that order. Copy_Summary_Fmt has the same
    /// wording and argument order.
    /// </summary>
    public string Import_Summary_Fmt => "{0} kopiert · {1} übersprungen · {2} Fehler";
    /// <summary>
    /// The "Datei(en)" form covers one or many files, so callers need no separate singular string.
    /// With 2 it reads "2 Datei(en) fehlgeschlagen. Erneut versuchen?".
    /// </summary>
    public string Import_RetryPrompt_Fmt => "{0} Datei(en) fehlgeschlagen. Erneut versuchen?";
    public string Import_RetryFailed => "Fehlgeschlagene erneut versuchen";
    public string Import_DialogTitle => "Karten-Import";
    public string Import_NoFiles => "Keine Dateien in der Quelle gefunden";
    public string Import_FileCount_Fmt => "{0} Dateien";

    public string Copy_Title => "In Ordner kopieren";
    /// <summary>
    /// "Bild(er)" avoids a singular/plural choice. With 1 it reads "1 Bild(er) kopieren".
    /// </summary>
    public string Copy_Header_Fmt => "{0} Bild(er) kopieren";
    public string Copy_TargetLabel => "Zielordner";
    public string Copy_Verify => "Kopie verifizieren (Hash)";
    public string Copy_Run => "Kopieren";
    public string Copy_MenuItem => "In Ordner kopieren…";
    public string Copy_Progress_Fmt => "Kopiere… {0}/{1}";
    public string Copy_Summary_Fmt => "{0} kopiert · {1} übersprungen · {2} Fehler";

    public string Menu_Delete => "Löschen";
    public string Delete_Gesture => "Entf";
    public string AutoAdvance_Indicator => "Auto-Weiter";
    public string Help_FastCulling => "Nach Bewertung weiter (Loupe)";
    public string Menu_FastCulling => "Auto-Weiter";
    public string Menu_ShowExif => "EXIF-Infos";
    public string Menu_Histogram => "Histogramm";
    public string Menu_Compare => "Bildvergleich";
    public string Menu_ZoomSync => "Zoom synchron";
    public string Menu_StickyZoom => "Zoom fixieren";

    public string Edit_Title => "Edit";
    public string Edit_Crop => "Zuschneiden";
    /// <summary>
    /// Warns that a crop rectangle takes effect only after Anwenden, and that one left unapplied is
    /// discarded.
    /// </summary>
    public string Edit_CropHint => "Zuschneiden: Rechteck aufziehen, dann „Anwenden“ — ein nicht angewandtes Rechteck wird verworfen.";
    public string Edit_UndoHint => "Strg+Z rückgängig";
    public string Edit_Straighten => "Ausrichten";
    /// <summary>
    /// States the fine-adjustment range of the straighten slider as ±15°, after the line the user
    /// draws along a horizon or edge.
    /// </summary>
    public string Edit_StraightenHint => "Ausrichten: Linie entlang Horizont oder Kante ziehen, mit dem Regler feinjustieren (±15°).";
    public string Edit_StraightenAngle => "Winkel";
    public string Edit_StraightenDrawHint => "Linie entlang Horizont/Kante ziehen";
    public string Edit_Grid => "Gitter";
    public string Edit_GridHint => "Ausrichtgitter ein-/ausblenden";
    /// <summary>
    /// The caption says rotation is lossless: JPEGs get an EXIF orientation change and RAW files
    /// get an XMP sidecar entry. Edit_RotateCw is the clockwise counterpart.
    /// </summary>
    public string Edit_RotateCcw => "90° gegen den Uhrzeigersinn — verlustfrei (JPEG: EXIF, RAW: XMP-Sidecar)";
    public string Edit_RotateCw => "90° im Uhrzeigersinn — verlustfrei (JPEG: EXIF, RAW: XMP-Sidecar)";
    public string Edit_ExportCopy => "Kopie speichern";
    public string Edit_Before => "Vorher";
    public string Edit_Done => "Beenden";
    public string Edit_RatioFree => "Frei";
    public string Edit_RatioOriginal => "Original";
    public string Edit_RatioSwap => "Hoch-/Querformat tauschen (X)";
    public string Edit_RotateFailed_Fmt => "Drehen fehlgeschlagen: {0}";
    public string Edit_Apply => "Anwenden";
    public string Edit_ExportSaved_Fmt => "Gespeichert: {0}";
    public string Edit_RecipeLoaded => "Bearbeitung geladen";
    public string Edit_RemoveRecipe => "Bearbeitung entfernen";
    public string Menu_Edit => "Editieren";
    /// <summary>
    /// {0} receives the external editor's name. With a given editor name E it reads "In E
    /// bearbeiten…".
    /// </summary>
    public string Menu_EditExternally_Fmt => "In {0} bearbeiten…";
    public string Status_HandingOver_Fmt => "Übergabe an {0}…";
    /// <summary>
    /// Takes two arguments, {0} the file and {1} the editor, matching Status_HandingOver_Fmt, which
    /// uses only the editor.
    /// </summary>
    public string Status_HandedOver_Fmt => "{0} an {1} übergeben.";
    public string Status_HandoverFailed_Fmt => "Übergabe fehlgeschlagen: {0}";
    public string Status_PsdReturned_Fmt => "{0} hat sich geändert — wird eingelesen…";
    public string Status_PsdUpdated_Fmt => "{0} aktualisiert.";
    /// <summary>
    /// These two messages cover a returned layered file that is still being written or that has no
    /// flattened composite image. Both fill {0} with the file name.
    /// </summary>
    public string Status_PsdBusy_Fmt => "{0} ist noch in Bearbeitung — bitte erneut speichern oder F5 drücken.";
    public string Status_PsdNoComposite_Fmt => "{0} enthält kein Gesamtbild — in Photoshop mit „Kompatibilität maximieren“ speichern.";
    public string Edit_RecipeRemoved_Fmt => "{0} Bearbeitung(en) entfernt";
    public string Edit_ResetAllHint => "Alles zurücksetzen — Regler, Schwärzungen, Zuschnitt und Winkel";
    public string Edit_Save => "Speichern";
    public string Edit_SaveHint => "Bearbeitung sichern und schließen (E / Strg+S) — jederzeit wieder änderbar";
    public string Edit_SaveMenuHint => "Weitere Speicher-Optionen";
    public string Edit_Cancel => "Abbrechen";
    public string Edit_CancelHint => "Schließen, ohne zu speichern (Esc)";
    public string Edit_UnsavedQuestion => "Bearbeitung speichern?";
    public string Edit_UnsavedDetail => "Die Bearbeitung wurde noch nicht gespeichert.";
    public string Edit_KeepEditingButton => "Weiter bearbeiten";
    public string Edit_DiscardButton => "Verwerfen";
    /// <summary>
    /// {0} is the target file name that already exists, so the render was not saved.
    /// </summary>
    public string Edit_RenderTargetOccupied_Fmt => "Nicht gespeichert: „{0}“ ist bereits vorhanden.";
    public string Edit_ExportFailed_Fmt => "Export fehlgeschlagen: {0}";
    public string Menu_Rotate => "Drehen";
    public string Edit_BatchLookProgress_Fmt => "Look anwenden … {0}/{1}";
    public string Edit_BatchLookDone_Fmt => "{0} Bilder bearbeitet";
    public string Edit_BatchLookDoneWithErrors_Fmt => "{0} Bilder bearbeitet, {1} fehlgeschlagen";
    /// <summary>
    /// Takes the edited count and the count skipped because the target name was taken. With 8 and 2
    /// it reads "8 Bilder bearbeitet, 2 übersprungen (Zielname belegt)".
    /// </summary>
    public string Edit_BatchLookBlocked_Fmt => "{0} Bilder bearbeitet, {1} übersprungen (Zielname belegt)";
    public string Edit_SaveFailed_Fmt => "Nicht gespeichert: „{0}“ ließ sich nicht schreiben";
    public string Menu_RotateCcw => "90° gegen den Uhrzeigersinn";
    public string Menu_RotateCw => "90° im Uhrzeigersinn";

    public string Edit_Look => "Look";
    public string Edit_Adjust => "Anpassen";
    public string Edit_ResetLook => "Zurücksetzen";
    public string Edit_Strength => "Stärke";
    public string Edit_BwFilter => "Filter";
    public string Edit_Nr => "Entrauschen";
    public string Edit_NrChroma => "Farbe";
    public string Edit_NrLuma => "Luminanz";
    public string Edit_NrAuto => "Auto";
    /// <summary>
    /// The AltGr+V here matches Edit_PasteGesture. Edit_LookCopiedNone describes the case where
    /// nothing is copied and pasting removes edits instead.
    /// </summary>
    public string Edit_LookCopied => "Stil kopiert (AltGr+V zum Einfügen)";
    public string Edit_LookCopiedNone => "Kein Stil kopiert — AltGr+V entfernt Bearbeitungen";
    public string Edit_RawFallbackJpeg => "Kamera-JPEG in voller Auflösung";
    /// <summary>
    /// Shown when an image has only geometry or redaction changes, so there is no style to copy.
    /// </summary>
    public string Edit_LookCopiedEmpty => "Kein Stil zum Kopieren — dieses Bild hat nur Zuschnitt, Winkel oder Schwärzungen";
    public string Edit_LookPasted => "Stil eingefügt";
    public string Edit_PasteLook => "Stil einfügen";
    public string Edit_Presets => "Stil";
    public string Edit_ClipboardHint => "Stil kopieren";
    public string Edit_CopyGesture => "AltGr+C";
    public string Edit_PasteGesture => "AltGr+V";
    public string Edit_StyleMenuHint => "Stil aktualisieren oder löschen";
    public string Menu_EditGroup => "Bearbeitung";

    public string Edit_NoStylesYet => "Noch keine Stile gespeichert";
    public string Edit_ApplyStyle => "Anwenden";
    public string Edit_UpdateStyle => "Aktualisieren";
    public string Edit_SaveStyleAs => "Speichern als…";
    public string Edit_SavePreset => "Speichern";
    public string Edit_PresetNameHint => "Name des Stils…";
    public string Edit_DeletePreset => "Löschen";
    /// <summary>
    /// Takes the style name inside German quotation marks. Edit_PresetApplied_Fmt,
    /// Edit_PresetDeleted_Fmt and Edit_LookMissing_Fmt use the same single argument.
    /// </summary>
    public string Edit_PresetSaved_Fmt => "Stil „{0}“ gespeichert";
    public string Edit_PresetApplied_Fmt => "Stil „{0}“ angewendet";
    public string Edit_PresetDeleted_Fmt => "Stil „{0}“ gelöscht";
    public string Edit_LookMissing_Fmt => "Look „{0}“ ist auf diesem Rechner nicht vorhanden";
    public string Menu_ApplyPreset => "Stil";

    public string Edit_Brightness => "Helligkeit";
    public string Edit_Contrast => "Kontrast";
    public string Edit_Saturation => "Sättigung";
    public string Edit_Warmth => "Wärme";
    public string Edit_Exposure => "Belichtung";
    public string Edit_Tint => "Tönung";
    public string Edit_Highlights => "Lichter";
    public string Edit_Shadows => "Tiefen";
    public string Edit_Vignette => "Vignette";
    public string Edit_Sharpen => "Schärfe";
    public string Edit_Structure => "Struktur";
    public string Edit_Redact => "Unkenntlich";
    /// <summary>
    /// One line lists every redaction gesture: drag to create a region, use the handles to resize,
    /// use the stem on top to rotate, and press Entf to delete.
    /// </summary>
    public string Edit_RedactHint => "Aufziehen = neue Region, Griffe = anpassen, Stiel oben = drehen, Entf = löschen";
    public string Edit_RedactBlur => "Weichzeichnen";
    public string Edit_RedactBlack => "Schwarz";
    public string Edit_RedactMosaic => "Mosaik";
    public string Edit_RedactStrength => "Stärke";
    public string Menu_CopyImage => "Bild kopieren";
    public string Menu_CopyPath => "Pfad kopieren";
    public string CopyImage_Gesture => "Strg+C";
    /// <summary>
    /// The gesture caption uses "Shift", while Help_KeyCtrlShiftC below uses the German "Umschalt"
    /// for the same key combination.
    /// </summary>
    public string CopyPath_Gesture => "Strg+Shift+C";
    public string Menu_Fullscreen => "Vollbild";
    public string Menu_SecondScreen => "Zweiter Monitor";
    public string Menu_SelectAll => "Alle auswählen";
    public string Menu_ClearSelection => "Auswahl aufheben";
    public string Menu_Undo => "Rückgängig";
    public string SelectAll_Gesture => "Strg+A";
    public string ClearSelection_Gesture => "Strg+D";
    public string Undo_Gesture => "Strg+Z";

    /// <summary>
    /// Three captions that label points on the JPEG quality scale, from low to maximum.
    /// </summary>
    public string Export_QLow => "niedrig";
    public string Export_QRecommended => "empfohlen";
    public string Export_QMax => "Maximum";

    public string Help_Title => "Tastenkürzel";
    public string Help_Close => "Außerhalb klicken oder Esc zum Schließen";

    public string Help_PrevNextFirstLast => "Vorheriges / Nächstes / Erstes / Letztes Bild";
    /// <summary>
    /// Describes Ctrl plus the navigation keys, which move between images without taking focus from
    /// the folder tree.
    /// </summary>
    public string Help_CtrlNavLayer => "Bilder navigieren ohne Fokuswechsel, auch aus dem Ordnerbaum";
    public string Help_EnterToggle => "Bild öffnen, Bild schließen";
    public string Help_KeyEnter => "Eingabe";
    public string Help_SetRating => "Bewertung setzen (0 = löschen)";
    public string Help_ColorLabels => "Farbmarke Rot / Gelb / Grün / Blau / Violett";
    public string Help_PickRejectClear => "Pick / Ablehnen / zurücksetzen";
    public string Help_GridView => "Grid-Ansicht";
    public string Help_LoupeViewWithEsc => "Loupe (Esc zurück zum Grid)";
    public string Help_FocusTree => "Ordnerbaum fokussieren";
    public string Help_ToggleTree => "Ordnerpanel umschalten";
    public string Help_ToggleRecursive => "Rekursive Suche umschalten";
    public string Help_ToggleRawFilter => "RAW-Filter umschalten (alle / ohne RAW / nur RAW)";
    public string Help_DateFilter => "Datumsfilter ein/aus";
    public string Help_OpenRoot => "Stammordner öffnen…";
    public string Help_CopyImage => "Bild in Zwischenablage kopieren";
    public string Help_CopyPath => "Dateipfad kopieren";
    public string Help_ToggleHelp => "Diese Hilfe umschalten";
    public string Help_ToggleFullscreen => "Vollbild umschalten";
    /// <summary>
    /// The caption states that the second-monitor loupe applies only when more than one monitor is
    /// present.
    /// </summary>
    public string Help_ToggleSecondaryDisplay => "Loupe auf 2. Monitor (nur bei mehreren Monitoren)";
    public string Help_CloseEsc => "Hilfe / Loupe schließen";
    public string Help_MouseWheel => "Bilder navigieren";
    public string Help_CtrlClick => "Element zur Auswahl hinzu/entfernen";
    public string Help_ShiftClick => "Auswahl erweitern";
    public string Help_SelectAll => "Alle auswählen";
    public string Help_Deselect => "Auswahl aufheben";
    public string Help_Delete => "In Papierkorb (einzeln oder Auswahl)";
    /// <summary>
    /// The undo caption names only the last rating change, while Confirm_BatchDetail promises undo
    /// for batch XMP changes as well.
    /// </summary>
    public string Help_Undo => "Letzte Bewertung rückgängig";

    public string Help_KeyMouseWheel => "Mausrad";
    public string Help_KeyCtrlWheel => "Strg+Mausrad";
    public string Help_KeyCtrlNav => "Strg+Nav-Tasten";
    public string Help_KeySingleClick => "Klick";
    public string Help_KeyDoubleClick => "Doppelklick";
    public string Help_KeyCtrlF => "Strg+F / F3";
    public string Help_KeyCtrlClick => "Strg+Klick";
    public string Help_KeyCtrlA => "Strg+A";
    public string Help_KeyCtrlD => "Strg+D";
    public string Help_KeyCtrlZ => "Strg+Z";
    public string Help_KeyCtrlO => "Strg+O";
    public string Help_KeyCtrlC => "Strg+C";
    public string Help_KeyCtrlShiftC => "Strg+Umschalt+C";

    public string Help_CtrlWheel => "Rein-/rauszoomen";
    public string Help_SingleClick => "100 % / Fit umschalten (Loupe)";
    public string Help_DoubleClick => "Zurück ins Grid (Loupe)";
    public string Help_ToggleExif => "EXIF-Panel umschalten (Loupe)";
    public string Help_Histogram => "Histogramm umschalten (Loupe)";
    public string Help_Compare => "Bildvergleich umschalten (Loupe)";
    public string Help_Promote => "Kandidat zur Referenz machen (Bildvergleich)";
    public string Help_Swap => "Kandidat/Referenz tauschen (Bildvergleich)";
    public string Help_SwitchSide => "Aktive Seite wechseln (Bildvergleich)";

    public string Compare_Candidate => "Kandidat";
    public string Compare_Reference => "Referenz";
    /// <summary>
    /// Shown when compare mode is requested with fewer than two images.
    /// </summary>
    public string Status_CompareNeedsTwo => "Bildvergleich braucht mindestens 2 Bilder.";
    public string Settings_CompareHeader => "Bildvergleich";
    public string Settings_CompareCandidateSide => "Kandidat-Seite";
    public string Settings_CompareSideLeft => "Links";
    public string Settings_CompareSideRight => "Rechts";
    public string Settings_CompareZoomSync => "Zoom/Pan synchron";
    public string Settings_ExifHeader => "EXIF-Metadaten";
    public string Settings_ExifEnabled => "EXIF-Sortierung & -Filter aktivieren";
    /// <summary>
    /// States that EXIF reading runs in the background and is off by default.
    /// </summary>
    public string Settings_ExifEnabled_Tooltip => "Liest Kamera-Metadaten (Kamera, Objektiv, ISO, Aufnahmedatum) im Hintergrund, damit du danach sortieren und filtern kannst. Standardmäßig aus.";
    public string Help_Group_Navigation => "Navigation";
    public string Help_Group_View => "Ansicht";
    public string Help_Group_Compare => "Bildvergleich";
    public string Help_Group_Search => "Suche";
    public string Help_Group_Mouse => "Maus";
    public string Help_Search_OpenReopen => "Suche öffnen (F3 mit letzter Eingabe)";
    public string Help_Search_Navigate => "Treffer auf/ab";
    public string Help_Search_Activate => "Treffer öffnen";
    public string Help_Search_Close => "Suche schließen";
    public string Help_Refresh => "Ordner neu einlesen (Dateien + Bewertungen)";
    public string Help_Group_Rating => "Bewertung";
    public string Help_Group_Selection => "Auswahl";
    public string Help_Group_Files => "Dateien & Zwischenablage";
    public string Help_Group_Help => "Hilfe";

    public string Exif_Title => "EXIF";
    public string Exif_Camera => "Kamera";
    public string Exif_Lens => "Objektiv";
    public string Exif_FocalLength => "Brennweite";
    public string Exif_Aperture => "Blende";
    public string Exif_Shutter => "Belichtungszeit";
    public string Exif_Iso => "ISO";
    public string Exif_ExposureBias => "Bel.-Korr.";
    public string Exif_DateTaken => "Aufnahmedatum";
    public string Exif_FileDate => "Dateidatum";
    public string Exif_PixelSize => "Bildgröße";
    public string Exif_FileSize => "Dateigröße";
    public string Exif_Artist => "Fotograf";
    public string Exif_Copyright => "Copyright";
    public string Exif_Empty => "Keine EXIF-Daten verfügbar.";

    public string Settings_Title => "Einstellungen";
    public string Settings_CacheHeader => "Cache";
    public string Settings_CachePath => "Cache-Pfad";
    public string Settings_CacheSize => "Cache-Größe";
    public string Settings_CacheCalculating => "berechne…";
    public string Settings_CacheClearing => "leere…";
    public string Settings_CacheEmpty => "leer";
    public string Settings_ClearCache => "Cache leeren";
    public string Settings_CacheCleared => "Cache geleert.";

    public string Settings_GridHeader => "Grid";
    public string Settings_Columns => "Spalten";
    public string Settings_ColumnsAuto => "Auto";

    public string Settings_SortBy => "Sortieren nach";
    public string Settings_SortName => "Name";
    public string Settings_SortDate => "Dateidatum";
    public string Settings_SortRating => "Bewertung";
    public string Settings_SortColor => "Farbe";
    public string Settings_SortSize => "Größe";
    public string Settings_SortDateTaken => "Aufnahmedatum";
    public string Settings_SortAsc => "Aufst.";
    public string Settings_SortDesc => "Abst.";
    public string Filter_SortTooltip => "Sortierung";
    public string Menu_Sort => "Sortieren…";
    public string Menu_Columns => "Spalten";
    public string Sort_Gesture => "Umschalt+O";
    public string Help_Sort => "Sortierung öffnen";

    public string Settings_Recursive => "Rekursiv (Unterordner einbeziehen)";
    public string Settings_ShootDepth => "Gruppen-Tiefe:";
    public string Settings_CloudMode => "Cloud-Thumbnails";
    /// <summary>
    /// Describes three cloud thumbnail modes that map to Settings_CloudMode_Off,
    /// Settings_CloudMode_Preview and Settings_CloudMode_On. The N in the preview description is
    /// the count set through Settings_CloudPreviewCount.
    /// </summary>
    public string Settings_CloudMode_Tooltip => "Wie FlashView Thumbnails für Cloud-only-Dateien (OneDrive, Dropbox, Nextcloud) lädt. „Aus\": kein Auto-Download — das Grid zeigt ein Cloud-Symbol, nur direktes Öffnen lädt das Bild. „Vorschau\": beim Öffnen eines Ordners werden die ersten N Bilder geladen, ein Klick lädt eine weitere Kachel. „Alle laden\": alle Thumbnails werden beim Scrollen geladen (hebelt Files-On-Demand aus).";
    public string Settings_CloudMode_Off => "Aus";
    public string Settings_CloudMode_Preview => "Vorschau";
    public string Settings_CloudMode_On => "Alle laden";
    public string Settings_CloudPreviewCount => "Vorschau-Anzahl:";
    public string Settings_WindowHeader => "Fenster";
    public string Settings_SingleWindow => "Einzelnes Fenster (schließt andere Instanzen beim Start)";
    public string Settings_FileAssocHeader => "Dateizuordnung";
    public string Settings_Register => "Registrieren";
    public string Settings_Unregister => "Entfernen";
    public string Settings_RegisterTooltip => "FlashView im „Öffnen mit\"-Menü für Bild- und RAW-Dateien anbieten";
    public string Settings_RegisterSuccess => "Registriert. Windows → Öffnen mit → FlashView.";
    /// <summary>
    /// Ends in a space because the error text is appended right after it. With "Zugriff verweigert"
    /// the result reads "Fehler: Zugriff verweigert".
    /// </summary>
    public string Settings_RegisterFailed => "Fehler: ";
    public string Settings_UnregisterSuccess => "Entfernt.";
    /// <summary>
    /// Notes that the file association is written for the current Windows user only, so each user
    /// of a shared PC has to register separately.
    /// </summary>
    public string Settings_FileAssocNote => "Gilt nur für den aktuellen Windows-Benutzer. Auf einem geteilten PC muss jeder Benutzer einzeln registrieren.";
    public string Settings_SelectCacheDialog => "Cache-Ordner auswählen";

    public string Status_Loading_Fmt => "Lade {0}…";
    public string Status_ImagesCached_Fmt => "{0} Bilder (aus Cache)";
    public string Status_Scanning_Fmt => "Scanne… {0} Bilder";
    /// <summary>
    /// Takes three arguments: the image count, the time to the first image in ms and the total time
    /// in ms. With 1200, 35 and 810 it reads "1200 Bilder (erste: 35 ms, gesamt: 810 ms)".
    /// </summary>
    public string Status_ImagesTimed_Fmt => "{0} Bilder (erste: {1} ms, gesamt: {2} ms)";
    public string Status_ImagesUpdated_Fmt => "{0} Bilder (aktualisiert)";
    /// <summary>
    /// The two spaces on either side of the arrow are part of the text. Status_DeletedMultiple_Fmt
    /// uses the same spacing.
    /// </summary>
    public string Status_DeletedSingle_Fmt => "Gelöscht: {0}  →  Papierkorb";
    public string Status_DeletedMultiple_Fmt => "{0} Dateien gelöscht  →  Papierkorb";
    /// <summary>
    /// Takes deleted and kept counts. With 5 and 2 it reads "5 gelöscht, 2 behalten".
    /// </summary>
    public string Status_DeletedMixed_Fmt => "{0} gelöscht, {1} behalten";
    public string Status_Decoding => "dekodiere…";
    public string Status_DecodeFailed => "⚠ Dekodierung fehlgeschlagen";
    public string Status_DecodeTimeout_Fmt => "Zeitüberschreitung beim Dekodieren: {0}";
    public string Status_DecodeError_Fmt => "Dekodierfehler: {0}";
    public string Status_RawNoJpeg_Fmt => "RAW enthält kein nutzbares eingebettetes JPEG: {0}";
    public string Status_CodecMissing => "HEIC-Codec fehlt — „HEIF-Bilderweiterungen“ + „HEVC-Videoerweiterungen“ im Microsoft Store installieren";
    public string Status_ImageCopied => "Bild kopiert (Zwischenablage)";
    public string Status_PathCopied => "Pfad kopiert (Zwischenablage)";
    public string Status_ClipboardError_Fmt => "Zwischenablage-Fehler: {0}";
    public string Status_SelectedSuffix_Fmt => "{0} ausgewählt";
    /// <summary>
    /// Takes four arguments: the action, the current item, the total and the queued batches. With
    /// "Pick", 3, 10 and 2 it reads "⟳ Pick 3/10 · 2 in Warteschlange".
    /// Status_BatchProgressSimple_Fmt is the same line without the queue part.
    /// </summary>
    public string Status_BatchProgress_Fmt => "⟳ {0} {1}/{2} · {3} in Warteschlange";
    public string Status_BatchProgressSimple_Fmt => "⟳ {0} {1}/{2}";
    /// <summary>
    /// The single-file result puts the file in {1}, while Status_BatchResultMultiple_Fmt puts a
    /// count there. Both end with the Strg+Z undo hint.
    /// </summary>
    public string Status_BatchResultSingle_Fmt => "{0}: {1} · Strg+Z zum Rückgängigmachen";
    public string Status_BatchResultMultiple_Fmt => "{0}: {1} Dateien · Strg+Z zum Rückgängigmachen";
    public string Status_Undone_Fmt => "Rückgängig: {0}";
    /// <summary>
    /// Takes the action and the file count. With "Pick" and 4 it reads "Rückgängig: Pick für 4
    /// Dateien".
    /// </summary>
    public string Status_UndoneMultiple_Fmt => "Rückgängig: {0} für {1} Dateien";
    public string Status_StartupError_Fmt => "Startfehler: {0}";
    public string Status_OpeningRoot_Fmt => "Öffne {0} …";
    public string Status_RootUnavailable_Fmt => "Nicht erreichbar: {0}";
    /// <summary>
    /// {0} is the number of ratings that could not be written.
    /// </summary>
    public string Status_XmpWriteErrors_Fmt => "Schreibfehler: {0} Bewertung(en) nicht gespeichert";
    public string Status_FitSuffix => "passend";
    public string Status_CachedSuffix => "aus Cache";
    public string Status_FullResLoading => "lade Vollauflösung…";
    public string Status_FullResSuffix => "Vollauflösung";
    public string Status_SearchHiddenByFilter => "Treffer durch Filter ausgeblendet";
    public string Status_ReadingRatings_Fmt => "Lese Bewertungen… {0}/{1}";
    /// <summary>
    /// Adds a third argument, the match count, to the progress of Status_ReadingRatings_Fmt. With
    /// 50, 200 and 7 it reads "Lese Bewertungen… 50/200 (7 Treffer)".
    /// </summary>
    public string Status_ReadingRatingsWithMatches_Fmt => "Lese Bewertungen… {0}/{1} ({2} Treffer)";

    public string Verb_ClearRating => "Bewertung löschen";
    /// <summary>
    /// With 4 it reads "Bewertung 4★". The star follows the number with no space.
    /// </summary>
    public string Verb_Rate_Fmt => "Bewertung {0}★";
    public string Verb_ClearLabel => "Markierung löschen";
    public string Verb_Label_Fmt => "Markierung {0}";
    public string Verb_Pick => "Pick";
    public string Verb_Reject => "Ablehnen";
    public string Verb_ApplyLook => "Stil einfügen";
    public string Verb_RemoveEdit => "Bearbeitung entfernen";
    public string Verb_ClearFlags => "Markierungen löschen";

    public string License_AppTitle => "FlashView";
    /// <summary>
    /// The \n\n sequence leaves a blank line between the two sentences in a message box.
    /// </summary>
    public string License_ExpiredMessage => "Testlizenz abgelaufen.\n\nVielen Dank — bitte eine neue Version laden.";
    /// <summary>
    /// The plural form takes the day count and the end date. License_WarningDay_Fmt hard-codes "1
    /// Tag" and takes only the date, so the caller must choose it when exactly one day remains.
    /// </summary>
    public string License_WarningDays_Fmt => "Testversion läuft in {0} Tagen ab ({1})";
    public string License_WarningDay_Fmt => "Testversion läuft in 1 Tag ab ({0})";
    public string License_UnhandledError_Fmt => "Unbehandelter UI-Fehler: {0}";
    public string License_Buy => "Kaufen";
    public string About_TrialTermsLink => "Nutzungsbedingungen";
    /// <summary>
    /// The two-letter language code "de" identifies this string set as German.
    /// </summary>
    public string LangCode => "de";

    public string License_KeyEntry_Title => "Lizenz aktivieren";
    public string License_KeyEntry_Prompt => "Bitte den Lizenzschlüssel eingeben, den Sie per E-Mail erhalten haben.";
    public string License_KeyEntry_KeyLabel => "Schlüssel";
    /// <summary>
    /// The X groups are literal placeholder text showing the key layout. They are not substituted.
    /// </summary>
    public string License_KeyEntry_KeyPlaceholder => "FV-XXXX-XXXX-XXXX-XXXX";
    public string License_KeyEntry_Activate => "Aktivieren";
    public string License_KeyEntry_Activating => "Wird aktiviert ...";
    public string License_KeyEntry_InvalidFormat => "Ungültiges Format.";

    public string License_Result_Success_Fmt => "Lizenz aktiviert für {0}.";
    public string License_Result_InvalidKeyFormat => "Schlüssel hat falsches Format.";
    public string License_Result_NotFound => "Schlüssel ungültig oder unbekannt.";
    /// <summary>
    /// Reports that activations for the year are used up and sends the user to support instead of
    /// retrying.
    /// </summary>
    public string License_Result_ForceBudgetExhausted => "Aktivierungs-Budget für dieses Jahr erschöpft. Bitte Support kontaktieren.";
    public string License_Result_Revoked_Fmt => "Lizenz wurde widerrufen ({0}).";
    public string License_Result_Expired => "Lizenz ist abgelaufen.";
    public string License_Result_NetworkError => "Verbindung zum Server fehlgeschlagen. Bitte später erneut versuchen.";
    public string License_Result_ServerError => "Server-Fehler. Bitte später erneut versuchen.";
    public string License_Result_UnexpectedResponse => "Unerwartete Server-Antwort.";

    public string License_SlotBusy_Title => "Lizenz bereits aktiv";
    /// <summary>
    /// Explains the consequence of the force button in License_SlotBusy_ForceButton: the license
    /// moves to this machine and the other machine loses access.
    /// </summary>
    public string License_SlotBusy_Message => "Diese Lizenz ist auf einer anderen Maschine aktiv. Möchten Sie die Aktivierung auf diese Maschine umziehen? Die andere Maschine verliert dann den Zugriff.";
    public string License_SlotBusy_ForceButton => "Auf diese Maschine umziehen";

    public string License_Lockout_Title => "Lizenz erforderlich";
    /// <summary>
    /// {0} is the length of the trial in days. With 14 it reads "Die 14-Tage-Testphase ist
    /// abgelaufen."
    /// </summary>
    public string License_Lockout_DemoExpired_Fmt => "Die {0}-Tage-Testphase ist abgelaufen.";
    public string License_Lockout_TimedExpired_Fmt => "Die Test-Lizenz ist am {0} abgelaufen.";
    public string License_Lockout_Revoked_Fmt => "Diese Lizenz wurde widerrufen ({0}).";
    public string License_Lockout_InvalidCert => "Lizenz-Daten sind beschädigt. Bitte neu aktivieren.";
    public string License_Lockout_IdentityMismatch => "Die Lizenz wurde auf einer anderen Maschine aktiviert.";
    /// <summary>
    /// The \n splits the message across two lines. {0} is the licensed major version, so 2 produces
    /// "v2.x".
    /// </summary>
    public string License_Lockout_MajorMismatch_Fmt => "Diese FlashView-Version benötigt eine neuere Lizenz.\nDeine aktuelle Lizenz gilt für v{0}.x.";
    public string License_Lockout_EnterKey => "Schlüssel eingeben";
    public string License_Lockout_Reactivate => "Hier reaktivieren";
    public string License_Lockout_Quit => "Beenden";

    public string License_About_RegisteredFor_Fmt => "Lizenziert für {0}";
    public string License_About_Lifetime_Fmt => "Lifetime-Lizenz für v{0}.x";
    public string License_About_TimedActive_Fmt => "Test-Lizenz gültig bis {0}";
    /// <summary>
    /// The plural demo message takes the remaining days. License_About_DemoDay hard-codes the
    /// one-day case, and the caller has to select it.
    /// </summary>
    public string License_About_Demo_Fmt => "Demo: noch {0} Tage";
    public string License_About_DemoDay => "Demo: noch 1 Tag";
    public string License_About_DemoExpired => "Demo abgelaufen";
    public string License_About_TimedExpired => "Test-Lizenz abgelaufen";

    public string Main_Edit => "Edit";
    public string Main_Edit_Tooltip => "Bild bearbeiten — Zuschneiden, Belichtung, Farbe (E)";
    public string License_Edition_Pro => "FlashView Pro";
    public string License_Edition_Standard => "FlashView Standard";
    /// <summary>
    /// Takes the edition name first and the license status text second, with an em dash between
    /// them.
    /// </summary>
    public string License_About_Edition_Fmt => "{0} — {1}";
    public string License_EditIsPro => "Bearbeiten gehört zu FlashView Pro.";
    public string License_EditIsProTooltip => "Bearbeiten gehört zu FlashView Pro. Vorhandene Bearbeitungen bleiben sichtbar.";
    public string License_Release_Button => "Lizenz freigeben";
    public string License_Release_Confirm_Title => "Lizenz freigeben?";
    /// <summary>
    /// States that releasing the license deregisters this machine but does not reset the demo
    /// trial.
    /// </summary>
    public string License_Release_Confirm_Message => "Diese Maschine wird deregistriert. Die Lizenz (aus deiner Lizenzschlüssel-Mail) kann danach auf einer anderen Maschine aktiviert werden. Der Demo-Trial wird nicht zurückgesetzt.";
    public string License_Release_Success => "Lizenz freigegeben.";
    public string License_Release_Failure_Fmt => "Freigabe fehlgeschlagen: {0}";

    public string Update_DialogTitle => "FlashView-Update";
    public string Update_OptionalMessage_Fmt => "Version {0} ist verfügbar.";
    /// <summary>
    /// Takes the current version and then the new one, separated into two lines by the \n.
    /// </summary>
    public string Update_ForceMessage_Fmt => "Diese Version ({0}) wird nicht mehr unterstützt.\nBitte die neue Version {1} herunterladen.";
    public string Update_InstallNow => "Update & Neustart";
    /// <summary>
    /// The percent sign follows the number with no space. With 42 it reads "Lade Update… 42%".
    /// Update_Downloading is the variant without a number.
    /// </summary>
    public string Update_Downloading_Fmt => "Lade Update… {0}%";
    public string Update_Downloading => "Lade Update…";
    public string Update_Verifying => "Prüfe Signatur…";
    public string Update_Installing => "Installiere…";
    public string Update_Failed => "Update fehlgeschlagen. Download-Seite öffnen?";
    /// <summary>
    /// Takes the available version and the license major version it requires. The \n line breaks
    /// split it into three lines ending in a question.
    /// </summary>
    public string Update_UpgradeAvailableMessage_Fmt => "Version {0} ist verfügbar.\nDeine Lizenz öffnet diese Version nicht — sie erfordert ein Upgrade auf eine v{1}-Lizenz.\nDownload-Seite öffnen?";
    public string Update_CheckButton => "Nach Updates suchen";
    public string Update_CheckInProgress => "Prüfe…";
    public string Update_UpToDate => "Aktuell";

    public string Bench_Title => "FlashView Bench";
    public string Bench_Running => "Benchmark läuft… siehe bench/results/";

    public string Search_Placeholder => "Ordner oder Dateiname…";
    public string Search_Folders => "Ordner";
    public string Search_Files => "Dateien";
    /// <summary>
    /// {0} is the minimum number of characters needed before searching. With 2 it reads "Mindestens
    /// 2 Zeichen eingeben".
    /// </summary>
    public string Search_Hint_MinChars_Fmt => "Mindestens {0} Zeichen eingeben";
    public string Search_Hint_NoMatch => "Keine Treffer";
    public string Search_AndMore_Fmt => "… und {0} weitere";
    public string Search_SelectInGrid => "Auswählen";
    public string Search_FilterInGrid => "Filtern";
    public string Search_SelectedCount_Fmt => "{0} ausgewählt";

    public string Slideshow_PlayTooltip => "Slideshow starten (S)";
    public string Slideshow_PauseTooltip => "Slideshow pausieren (S)";
    public string Slideshow_ExitTooltip => "Slideshow beenden (Esc)";
    /// <summary>
    /// With 5 it reads "5 s". Settings_SlideshowInterval_Tooltip states the allowed range as 1–30
    /// seconds per image.
    /// </summary>
    public string Slideshow_SpeedLabel_Fmt => "{0} s";
    public string Slideshow_SpeedTooltip => "Sekunden pro Bild";
    public string Slideshow_HelpKeyDescription => "Slideshow Play/Pause";
    public string Settings_SlideshowInterval => "Slideshow-Intervall";
    public string Settings_SlideshowInterval_Tooltip => "Sekunden pro Bild im Slideshow-Modus (1–30 s)";
}
