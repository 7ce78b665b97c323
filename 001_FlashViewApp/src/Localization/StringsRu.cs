namespace FlashView.App.Localization;

/// <summary>
/// Russian string bundle. Technical/Latin terms (RAW, JPEG, XMP, O(1), ×)
/// remain in English.
/// </summary>
internal sealed class StringsRu : IStrings
{
    /// <inheritdoc/> Native copy of <see cref="IStrings.Common_OK"/>.
    public string Common_OK => "ОК";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Common_Cancel"/>.
    public string Common_Cancel => "Отмена";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Common_About"/>.
    public string Common_About => "О программе…";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Common_Close"/>.
    public string Common_Close => "Закрыть";

    /// <inheritdoc/> Native copy of <see cref="IStrings.About_Title"/>.
    public string About_Title => "О программе FlashView";

    /// <inheritdoc/> Native copy of <see cref="IStrings.About_VersionPrefix"/>.
    public string About_VersionPrefix => "Версия ";

    /// <inheritdoc/> Native copy of <see cref="IStrings.About_Copyright_Fmt"/>.
    public string About_Copyright_Fmt => "© {0} {1}. Все права защищены.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.About_Disclaimer"/>.
    public string About_Disclaimer => "FlashView предоставляется «как есть» без гарантий. Подробности — в условиях использования.";

    /// <inheritdoc/>
    public string About_LicenseValidUntil_Fmt => "Тестовая сборка — действительна до {0}";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Confirm_Title"/>.
    public string Confirm_Title => "Подтверждение";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Confirm_Continue"/>.
    public string Confirm_Continue => "Продолжить?";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Confirm_DeleteSingle"/>.
    public string Confirm_DeleteSingle => "Переместить файл в корзину?";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Confirm_DeleteMultiple_Fmt"/>.
    public string Confirm_DeleteMultiple_Fmt => "Переместить {0} файлов в корзину?";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Confirm_DeleteTitle"/>.
    public string Confirm_DeleteTitle => "Переместить в корзину";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Confirm_DeleteButton"/>.
    public string Confirm_DeleteButton => "Удалить";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Confirm_RemoveEdits_Fmt"/>.
    public string Confirm_RemoveEdits_Fmt => "Удалить обработку у {0} снимков?";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Confirm_RemoveEditsButton"/>.
    public string Confirm_RemoveEditsButton => "Удалить";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Confirm_ApplyLook_Fmt"/>.
    public string Confirm_ApplyLook_Fmt => "Применить стиль к {0} снимкам?";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Confirm_ApplyLookReplaces_Fmt"/>.
    public string Confirm_ApplyLookReplaces_Fmt => "У {0} из них стиль уже есть — он будет заменён.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Confirm_ApplyLookKeeps"/>.
    public string Confirm_ApplyLookKeeps => "Кадрирование, угол и закрашивания сохраняются.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Confirm_ApplyLookButton"/>.
    public string Confirm_ApplyLookButton => "Применить";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Confirm_AndMore_Fmt"/>.
    public string Confirm_AndMore_Fmt => "… и ещё {0}";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Confirm_BatchTitle"/>.
    public string Confirm_BatchTitle => "Применить ко всем";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Confirm_BatchQuestion_Fmt"/>.
    public string Confirm_BatchQuestion_Fmt => "Применить «{0}» к {1} файлам?";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Confirm_BatchDetail"/>.
    public string Confirm_BatchDetail => "Это изменит XMP-метаданные каждого файла. Можно отменить через Ctrl+Z.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Confirm_BatchApply"/>.
    public string Confirm_BatchApply => "Применить";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Main_Open"/>.
    public string Main_Open => "Открыть";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Main_Open_Tooltip"/>.
    public string Main_Open_Tooltip => "Открыть корневую папку (Ctrl+O)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Main_RecentRoots_Tooltip"/>.
    public string Main_RecentRoots_Tooltip => "Недавние папки";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Main_RecentRoots_Empty"/>.
    public string Main_RecentRoots_Empty => "(нет недавних папок)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Main_RecentRoots_Clear"/>.
    public string Main_RecentRoots_Clear => "Очистить историю";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Main_RecentRoots_BrowseNew"/>.
    public string Main_RecentRoots_BrowseNew => "Открыть другую папку…";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Main_Recursive"/>.
    public string Main_Recursive => "Рекурсивно";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Main_Recursive_Tooltip"/>.
    public string Main_Recursive_Tooltip => "Включает все подпапки, без ограничения глубины.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Main_Depth"/>.
    public string Main_Depth => "Глубина групп";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Main_Depth_Tooltip"/>.
    public string Main_Depth_Tooltip => "Глубина групп сортировки в сетке (0 = плоско, 1 = Год, 2 = Год/Съёмка). НЕ влияет на рекурсию.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Main_RawFilter_Show"/>.
    public string Main_RawFilter_Show => "все";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Main_RawFilter_Hide"/>.
    public string Main_RawFilter_Hide => "без RAW";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Main_RawFilter_Only"/>.
    public string Main_RawFilter_Only => "только RAW";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Main_RawFilter_Tooltip_Show"/>.
    public string Main_RawFilter_Tooltip_Show => "Видны все форматы — клик скроет RAW (Shift+J)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Main_RawFilter_Tooltip_Hide"/>.
    public string Main_RawFilter_Tooltip_Hide => "RAW скрыт — клик покажет только RAW (Shift+J)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Main_RawFilter_Tooltip_Only"/>.
    public string Main_RawFilter_Tooltip_Only => "Только RAW — клик снова покажет все форматы (Shift+J)";

    /// <inheritdoc/>
    public string Grid_CloudOnly_Label => "Облако";

    /// <inheritdoc/>
    public string Grid_CloudOnly_Tooltip => "Файл только в облаке — нет локальной миниатюры. Нажмите для открытия (это запустит загрузку).";

    /// <inheritdoc/>
    public string Grid_CodecMissing_Label => "Нет кодека HEIC";

    /// <inheritdoc/>
    public string Grid_CodecMissing_Tooltip => "Для показа HEIC/HEIF установите «Расширения для изображений HEIF» и «Расширения для видео HEVC» из Microsoft Store.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Main_Folders"/>.
    public string Main_Folders => "Папки";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Main_Folders_Tooltip"/>.
    public string Main_Folders_Tooltip => "Панель папок вкл/выкл (Shift+T) · Фокус (T)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Main_Grid"/>.
    public string Main_Grid => "Сетка";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Main_Grid_Tooltip"/>.
    public string Main_Grid_Tooltip => "Сетка (G)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Main_Loupe"/>.
    public string Main_Loupe => "Лупа";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Main_Loupe_Tooltip"/>.
    public string Main_Loupe_Tooltip => "Лупа (L)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Main_Help_Tooltip"/>.
    public string Main_Help_Tooltip => "Справка (F1 или ?)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Main_Settings_Tooltip"/>.
    public string Main_Settings_Tooltip => "Настройки";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Main_About_Tooltip"/>.
    public string Main_About_Tooltip => "О программе FlashView";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Main_OpenFolderButton"/>.
    public string Main_OpenFolderButton => "Открыть папку с фото…";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Main_OpenMyPicturesButton"/>.
    public string Main_OpenMyPicturesButton => "Мои изображения";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Main_OnboardingTagline"/>.
    public string Main_OnboardingTagline => "Быстрый просмотр больших фото-архивов — JPEG, CR3, NEF, ARW. Выберите папку с изображениями.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Main_Empty_RecentsHeader"/>.
    public string Main_Empty_RecentsHeader => "Недавние";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Welcome_QuickStartHeader"/>.
    public string Welcome_QuickStartHeader => "Быстрый старт";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Welcome_KeyGridLoupe"/>.
    public string Welcome_KeyGridLoupe => "Переключение между сеткой и лупой";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Welcome_KeyTree"/>.
    public string Welcome_KeyTree => "Фокус на дерево папок";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Welcome_KeyHelp"/>.
    public string Welcome_KeyHelp => "Все горячие клавиши";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Welcome_KeyNav"/>.
    public string Welcome_KeyNav => "Навигация";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Welcome_KeyRate"/>.
    public string Welcome_KeyRate => "Оценка (или ★-панель)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Onboarding_Step1_Title"/>.
    public string Onboarding_Step1_Title => "Добро пожаловать в FlashView";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Onboarding_Step1_Body"/>.
    public string Onboarding_Step1_Body => "У FlashView три режима: дерево папок (T), сетка миниатюр (G) и лупа (L). " +
         "Переключайтесь клавишами или кликом по панели инструментов сверху.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Onboarding_Step2_Title"/>.
    public string Onboarding_Step2_Title => "Фильтр сверху — оценка снизу";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Onboarding_Step2_Body"/>.
    public string Onboarding_Step2_Body => "Панель ▽ Фильтр сверху сужает сетку. Кнопка ★ справа (или клавиша R) открывает панель оценки у края изображения.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Onboarding_Step3_Title"/>.
    public string Onboarding_Step3_Title => "Все горячие клавиши";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Onboarding_Step3_Body"/>.
    public string Onboarding_Step3_Body => "Кнопка ? справа (или F1) показывает все горячие клавиши. " +
         "Оценка 0-5, цвета 6-9/V, выбор/отклонение P/X.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Onboarding_Step3_Optional"/>.
    public string Onboarding_Step3_Optional => "Оценка не обязательна — FlashView подходит и просто как просмотрщик изображений.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Onboarding_Next"/>.
    public string Onboarding_Next => "Далее →";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Onboarding_Done"/>.
    public string Onboarding_Done => "Готово";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Onboarding_Skip"/>.
    public string Onboarding_Skip => "Пропустить тур";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Onboarding_StepCounter_Fmt"/>.
    public string Onboarding_StepCounter_Fmt => "Шаг {0} / {1}";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_OnboardingHeader"/>.
    public string Settings_OnboardingHeader => "Приветственный тур";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_TabDisplay"/>.
    public string Settings_TabDisplay => "Отображение";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_TabGeneral"/>.
    public string Settings_TabGeneral => "Общие";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_FolderHeader"/>.
    public string Settings_FolderHeader => "Папка";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_SlideshowHeader"/>.
    public string Settings_SlideshowHeader => "Слайдшоу";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_MetadataHeader"/>.
    public string Settings_MetadataHeader => "Цветовые метки";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_ColorLabelFormat"/>.
    public string Settings_ColorLabelFormat => "Цветные метки совместимы с:";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_ColorLabelFormat_Lightroom"/>.
    public string Settings_ColorLabelFormat_Lightroom => "Lightroom (немецкая локализация)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_ColorLabelFormat_Universal"/>.
    public string Settings_ColorLabelFormat_Universal => "Bridge / digiKam / английские инструменты";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_ColorLabelFormat_Tooltip"/>.
    public string Settings_ColorLabelFormat_Tooltip => "Если цветные метки отображаются как белый флаг в Lightroom или другой программе, переключите этот параметр.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_ThumbResolution"/> (local translation).
    public string Settings_ThumbResolution => "Миниатюра:";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_ThumbResolution_Standard"/>.
    public string Settings_ThumbResolution_Standard => "Стандарт";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_ThumbResolution_Performance"/>.
    public string Settings_ThumbResolution_Performance => "Скорость";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_ThumbResolution_HiRes"/>.
    public string Settings_ThumbResolution_HiRes => "Высокое";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_ThumbResolution_Tooltip"/> (local translation).
    public string Settings_ThumbResolution_Tooltip => "Разрешение миниатюр сетки. «Скорость» (320 пикс.) экономично для более медленных компьютеров; «Стандарт» (480 пикс.) — резкость по умолчанию; «Высокое» (640 пикс.) — самая высокая резкость, использует больше ОЗУ и места на диске.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_RestartFTU"/>.
    public string Settings_RestartFTU => "Запустить тур заново";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_RestartFTU_Tooltip"/>.
    public string Settings_RestartFTU_Tooltip => "Сбрасывает приветственный тур. Трёхшаговая последовательность появится при следующем открытии папки.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_RestartFTU_Confirmation"/>.
    public string Settings_RestartFTU_Confirmation => "Сброшено.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Main_OrPressCtrlO"/>.
    public string Main_OrPressCtrlO => "или нажмите Ctrl+O";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Main_NoImagesMatchFilter"/>.
    public string Main_NoImagesMatchFilter => "Нет изображений, подходящих под фильтр.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Main_ClearFilter"/>.
    public string Main_ClearFilter => "Сбросить фильтр";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Main_Loading"/>.
    public string Main_Loading => "Загрузка…";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Main_SelectRootDialog"/>.
    public string Main_SelectRootDialog => "Выберите корневую папку";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Filter_Label"/>.
    public string Filter_Label => "Фильтр";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Filter_BarTooltip"/>.
    public string Filter_BarTooltip => "Фильтрует изображения в сетке — не оценивает их.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Rate_Label"/>.
    public string Rate_Label => "Оценка";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Rate_BarTooltip"/>.
    public string Rate_BarTooltip => "Оценивает текущее изображение — также клавишами 0–5, 6–9, V, X, U.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Main_RateBar_Tooltip"/>.
    public string Main_RateBar_Tooltip => "Панель оценки вкл/выкл (R)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_ToggleRatingBar"/>.
    public string Help_ToggleRatingBar => "Панель оценки вкл/выкл";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Filter_AtLeast"/>.
    public string Filter_AtLeast => "Фильтр: минимум";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Filter_Exact"/>.
    public string Filter_Exact => "Фильтр: точно";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Filter_AtMost"/>.
    public string Filter_AtMost => "Фильтр: максимум";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Filter_Unrated"/>.
    public string Filter_Unrated => "Фильтр: без оценки";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Filter_Star1"/>.
    public string Filter_Star1 => "Фильтр: 1 звезда";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Filter_Star2"/>.
    public string Filter_Star2 => "Фильтр: 2 звезды";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Filter_Star3"/>.
    public string Filter_Star3 => "Фильтр: 3 звезды";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Filter_Star4"/>.
    public string Filter_Star4 => "Фильтр: 4 звезды";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Filter_Star5"/>.
    public string Filter_Star5 => "Фильтр: 5 звёзд";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Filter_ColorRed"/>.
    public string Filter_ColorRed => "Фильтр: красный";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Filter_ColorYellow"/>.
    public string Filter_ColorYellow => "Фильтр: жёлтый";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Filter_ColorGreen"/>.
    public string Filter_ColorGreen => "Фильтр: зелёный";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Filter_ColorBlue"/>.
    public string Filter_ColorBlue => "Фильтр: синий";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Filter_ColorPurple"/>.
    public string Filter_ColorPurple => "Фильтр: фиолетовый";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Filter_OnlyPicks"/>.
    public string Filter_OnlyPicks => "Фильтр: только выбранные";

    /// <summary>Native <see cref="IStrings.Filter_RejectTooltip_Off"/>.</summary>
    public string Filter_RejectTooltip_Off => "Отклонённые: все видны · Клик: показать только отклонённые";
    /// <summary>Native <see cref="IStrings.Filter_RejectTooltip_Only"/>.</summary>
    public string Filter_RejectTooltip_Only => "Отклонённые: только они · Клик: скрыть отклонённые";
    /// <summary>Native <see cref="IStrings.Filter_RejectTooltip_Hide"/>.</summary>
    public string Filter_RejectTooltip_Hide => "Отклонённые: скрыты · Клик: выключить фильтр";

    /// <summary>Native <see cref="IStrings.Filter_EditLabel"/>.</summary>
    public string Filter_EditLabel => "обработанные";
    /// <summary>Native <see cref="IStrings.Filter_OriginalsLabel"/>.</summary>
    public string Filter_OriginalsLabel => "оригиналы";
    /// <summary>Native <see cref="IStrings.Filter_NameOnly_Fmt"/>.</summary>
    public string Filter_NameOnly_Fmt => "только {0}";
    /// <summary>Native <see cref="IStrings.Filter_NameHide_Fmt"/>.</summary>
    public string Filter_NameHide_Fmt => "без {0}";
    /// <summary>Native <see cref="IStrings.Filter_EditTooltip_Off"/>.</summary>
    public string Filter_EditTooltip_Off => "Обработанные: все видны · Клик: показать только обработанные";
    /// <summary>Native <see cref="IStrings.Filter_EditTooltip_Only"/>.</summary>
    public string Filter_EditTooltip_Only => "Обработанные: только они · Клик: показать оригиналы";
    /// <summary>Native <see cref="IStrings.Filter_EditTooltip_Originals"/>.</summary>
    public string Filter_EditTooltip_Originals => "Оригиналы: всё без обработки · Клик: выключить фильтр";
    /// <summary>Native <see cref="IStrings.Filter_NameTooltip_Only"/>.</summary>
    public string Filter_NameTooltip_Only => "только {0} · Клик: скрыть {0}";
    /// <summary>Native <see cref="IStrings.Filter_NameTooltip_HideBackToOnly"/>.</summary>
    public string Filter_NameTooltip_HideBackToOnly => "{0} скрыты · Клик: показать только {0}";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Filter_Clear"/>.
    public string Filter_Clear => "Сбросить";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Filter_NoRaw"/>.
    public string Filter_NoRaw => "без RAW";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Filter_OnlyRaw"/>.
    public string Filter_OnlyRaw => "только RAW";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Filter_DateTooltip"/>.
    public string Filter_DateTooltip => "Фильтр: дата (Shift+D)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Filter_ExifTooltip"/>.
    public string Filter_ExifTooltip => "Фильтр: EXIF (Shift+E)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Filter_ExifCamera"/>.
    public string Filter_ExifCamera => "Камера";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Filter_ExifLens"/>.
    public string Filter_ExifLens => "Объектив";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Filter_ExifArtist"/>.
    public string Filter_ExifArtist => "Фотограф";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Filter_ExifIso"/>.
    public string Filter_ExifIso => "ISO";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Filter_ExifAperture"/>.
    public string Filter_ExifAperture => "Диафрагма";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Filter_ExifShutter"/>.
    public string Filter_ExifShutter => "Выдержка";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Filter_ExifFocal"/>.
    public string Filter_ExifFocal => "Фокусное расстояние";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Filter_ExifReset"/>.
    public string Filter_ExifReset => "Сбросить EXIF";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Filter_DateFrom"/>.
    public string Filter_DateFrom => "От";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Filter_DateTo"/>.
    public string Filter_DateTo => "До";

    /// <inheritdoc/>
    public string Filter_DatePresetsLabel => "Быстрый выбор:";

    /// <inheritdoc/>
    public string Filter_DatePresetToday => "Сегодня";

    /// <inheritdoc/>
    public string Filter_DatePresetLast7 => "Последние 7 дней";

    /// <inheritdoc/>
    public string Filter_DatePresetLast30 => "Последние 30 дней";

    /// <inheritdoc/>
    public string Filter_DatePresetYear => "Этот год";

    /// <inheritdoc/>
    public string Filter_DateReset => "Сбросить дату";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Export_Title"/>.
    public string Export_Title => "Экспорт";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Export_HeaderCount_Fmt"/>.
    public string Export_HeaderCount_Fmt => "Будет экспортировано изображений: {0}";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Export_TargetLabel"/>.
    public string Export_TargetLabel => "Папка назначения";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Export_Browse"/>.
    public string Export_Browse => "Обзор…";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Export_NameOriginal"/>.
    public string Export_NameOriginal => "Сохранить исходные имена";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Export_NamePrefix"/>.
    public string Export_NamePrefix => "Переименовать (префикс + номер)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Export_PrefixLabel"/>.
    public string Export_PrefixLabel => "Префикс";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Export_ResizeCheck"/>.
    public string Export_ResizeCheck => "Уменьшить по длинной стороне (px)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Export_QualityLabel"/>.
    public string Export_QualityLabel => "Качество JPEG";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Export_PreviewLabel"/>.
    public string Export_PreviewLabel => "Пример:";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Export_Run"/>.
    public string Export_Run => "Экспортировать";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Export_Cancel"/>.
    public string Export_Cancel => "Отмена";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Export_SelectTargetTitle"/>.
    public string Export_SelectTargetTitle => "Выберите папку назначения";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Export_Tooltip"/>.
    public string Export_Tooltip => "Экспорт выбора/фильтра (Ctrl+E)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Export_Progress_Fmt"/>.
    public string Export_Progress_Fmt => "Экспорт… {0}/{1}";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Export_Summary_Fmt"/>.
    public string Export_Summary_Fmt => "Экспорт: экспортировано {0} · переименовано {1} · ошибок {2}";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Export_Cancelled"/>.
    public string Export_Cancelled => "Экспорт отменён";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Menu_Slideshow"/>.
    public string Menu_Slideshow => "Слайд-шоу";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Export_Gesture"/>.
    public string Export_Gesture => "Ctrl+E";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Import_Title"/>.
    public string Import_Title => "Импорт с карты";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Import_Header"/>.
    public string Import_Header => "Импорт с карты";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Import_SourceLabel"/>.
    public string Import_SourceLabel => "Источник (карта или папка)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Import_TargetLabel"/>.
    public string Import_TargetLabel => "Папка назначения";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Import_SelectSourceTitle"/>.
    public string Import_SelectSourceTitle => "Выбрать источник";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Import_NestYear"/>.
    public string Import_NestYear => "Папка года (ГГГГ)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Import_NestDate"/>.
    public string Import_NestDate => "Папка даты (ГГГГ-ММ-ДД)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Import_FolderSchemeLabel"/>.
    public string Import_FolderSchemeLabel => "Папка";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Import_SplitByDay"/>.
    public string Import_SplitByDay => "Отдельная папка для каждого дня съёмки";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Import_DayStart4"/>.
    public string Import_DayStart4 => "День начинается в 04:00 (ночная съёмка)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Import_Rename"/>.
    public string Import_Rename => "Переименовывать файлы";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Import_TokenTooltip"/>.
    public string Import_TokenTooltip => "Вставить подстановку";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Import_DayCount_Fmt"/>.
    public string Import_DayCount_Fmt => "дней съёмки: {0}";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Import_Template_Unclosed"/>.
    public string Import_Template_Unclosed => "Не закрыта скобка: «{0}»";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Import_Template_Empty"/>.
    public string Import_Template_Empty => "Пустая подстановка «{}»";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Import_Template_NoTime"/>.
    public string Import_Template_NoTime => "{0} — это время суток, получилась бы папка на каждую секунду. " +
         "Допустимы год, месяц и день.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Import_Template_Unknown"/>.
    public string Import_Template_Unknown => "Неизвестная подстановка {0}";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Import_Template_NoFileName"/>.
    public string Import_Template_NoFileName => "{0} относится к шаблону имени файла, а не папки — иначе получилась бы папка на каждый снимок.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Import_Template_NoCounter"/>.
    public string Import_Template_NoCounter => "{0} относится к шаблону имени файла, а не папки.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Import_PatternLabel"/>.
    public string Import_PatternLabel => "Шаблон";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Import_Pattern_Empty"/>.
    public string Import_Pattern_Empty => "Шаблон даёт пустое имя файла.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Import_Pattern_NotUnique"/>.
    public string Import_Pattern_NotUnique => "Шаблону нужен {filename} или счётчик вида {###} — иначе несколько снимков получат одно имя и один из них будет пропущен при копировании.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Import_Pattern_CounterWarning"/>.
    public string Import_Pattern_CounterWarning => "Без {filename} номера зависят от порядка файлов на карте. Если между импортами удалять снимки в камере, номера сместятся и второй импорт создаст дубликаты.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Import_ShootName"/>.
    public string Import_ShootName => "Название (необязательно)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Import_ShootName_Required"/>.
    public string Import_ShootName_Required => "Название (обязательно)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Import_Verify"/>.
    public string Import_Verify => "Проверять копию (хеш)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Import_Eject"/>.
    public string Import_Eject => "Извлечь карту после импорта";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Import_PreviewLabel"/>.
    public string Import_PreviewLabel => "Назначение:";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Import_Run"/>.
    public string Import_Run => "Импортировать";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Import_MenuItem"/>.
    public string Import_MenuItem => "Импорт с карты…";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Import_Tooltip"/>.
    public string Import_Tooltip => "Импорт с карты (Ctrl+I)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Import_Gesture"/>.
    public string Import_Gesture => "Ctrl+I";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Import_Progress_Fmt"/>.
    public string Import_Progress_Fmt => "Импорт… {0}/{1}";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Import_Summary_Fmt"/>.
    public string Import_Summary_Fmt => "{0} скопировано · {1} пропущено · {2} ошибок";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Import_RetryPrompt_Fmt"/>.
    public string Import_RetryPrompt_Fmt => "Не удалось: {0}. Повторить?";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Import_RetryFailed"/>.
    public string Import_RetryFailed => "Повторить неудавшиеся";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Import_DialogTitle"/>.
    public string Import_DialogTitle => "Импорт с карты";

    /// <summary>Native <see cref="IStrings.Import_NoFiles"/>.</summary>
    public string Import_NoFiles => "В источнике не найдено файлов";

    /// <summary>Native <see cref="IStrings.Import_FileCount_Fmt"/>.</summary>
    public string Import_FileCount_Fmt => "{0} файлов";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Copy_Title"/>.
    public string Copy_Title => "Копировать в папку";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Copy_Header_Fmt"/>.
    public string Copy_Header_Fmt => "Копировать: {0}";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Copy_TargetLabel"/>.
    public string Copy_TargetLabel => "Папка назначения";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Copy_Verify"/>.
    public string Copy_Verify => "Проверять копию (хеш)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Copy_Run"/>.
    public string Copy_Run => "Копировать";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Copy_MenuItem"/>.
    public string Copy_MenuItem => "Копировать в папку…";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Copy_Progress_Fmt"/>.
    public string Copy_Progress_Fmt => "Копирование… {0}/{1}";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Copy_Summary_Fmt"/>.
    public string Copy_Summary_Fmt => "{0} скопировано · {1} пропущено · {2} ошибок";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Menu_Delete"/> (Windows-conventional word for Move to Recycle Bin).
    public string Menu_Delete => "Удалить";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Delete_Gesture"/>.
    public string Delete_Gesture => "Del";

    /// <inheritdoc/> Native copy of <see cref="IStrings.AutoAdvance_Indicator"/>.
    public string AutoAdvance_Indicator => "Авто-переход";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_FastCulling"/>.
    public string Help_FastCulling => "К следующему после оценки (лупа)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Menu_FastCulling"/>.
    public string Menu_FastCulling => "Авто-переход";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Menu_ShowExif"/>.
    public string Menu_ShowExif => "EXIF-данные";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Menu_Histogram"/>.
    public string Menu_Histogram => "Гистограмма";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Menu_Compare"/>.
    public string Menu_Compare => "Сравнение";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Menu_ZoomSync"/>.
    public string Menu_ZoomSync => "Синхр. масштаб";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Menu_StickyZoom"/>.
    public string Menu_StickyZoom => "Зафиксировать масштаб";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_Title"/>.
    public string Edit_Title => "Редактировать";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_Crop"/>.
    public string Edit_Crop => "Кадрировать";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_CropHint"/>.
    public string Edit_CropHint => "Кадрирование: растяните прямоугольник, затем «Применить» — неприменённый прямоугольник отбрасывается.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_UndoHint"/>.
    public string Edit_UndoHint => "Ctrl+Z отменить";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_Straighten"/>.
    public string Edit_Straighten => "Выравнивание";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_StraightenHint"/>.
    public string Edit_StraightenHint => "Выравнивание: проведите линию вдоль горизонта или края, точная настройка ползунком (±15°).";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_StraightenAngle"/>.
    public string Edit_StraightenAngle => "Угол";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_StraightenDrawHint"/>.
    public string Edit_StraightenDrawHint => "Проведите линию вдоль горизонта/края";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_Grid"/>.
    public string Edit_Grid => "Сетка";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_GridHint"/>.
    public string Edit_GridHint => "Показать/скрыть сетку выравнивания";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_RotateCcw"/>.
    public string Edit_RotateCcw => "Повернуть на 90° против часовой стрелки — без потерь (JPEG: EXIF, RAW: XMP)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_RotateCw"/>.
    public string Edit_RotateCw => "Повернуть на 90° по часовой стрелке — без потерь (JPEG: EXIF, RAW: XMP)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_ExportCopy"/>.
    public string Edit_ExportCopy => "Сохранить копию";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_Before"/>.
    public string Edit_Before => "До";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_Done"/>.
    public string Edit_Done => "Завершить";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_RatioFree"/>.
    public string Edit_RatioFree => "Свободно";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_RatioOriginal"/>.
    public string Edit_RatioOriginal => "Оригинал";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_RatioSwap"/>.
    public string Edit_RatioSwap => "Поменять ориентацию (X)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_RotateFailed_Fmt"/>.
    public string Edit_RotateFailed_Fmt => "Не удалось повернуть: {0}";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_Apply"/>.
    public string Edit_Apply => "Применить";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_ExportSaved_Fmt"/>.
    public string Edit_ExportSaved_Fmt => "Сохранено: {0}";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_RecipeLoaded"/>.
    public string Edit_RecipeLoaded => "Обработка загружена";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_RemoveRecipe"/>.
    public string Edit_RemoveRecipe => "Удалить обработку";

    /// <summary>Native <see cref="IStrings.Menu_Edit"/>.</summary>
    public string Menu_Edit => "Редактировать";
    /// <summary>Native <see cref="IStrings.Menu_EditExternally_Fmt"/>.</summary>
    public string Menu_EditExternally_Fmt => "Редактировать в {0}…";
    /// <summary>Native <see cref="IStrings.Status_HandingOver_Fmt"/>.</summary>
    public string Status_HandingOver_Fmt => "Передача в {0}…";
    /// <summary>Native <see cref="IStrings.Status_HandedOver_Fmt"/>.</summary>
    public string Status_HandedOver_Fmt => "{0} передан в {1}.";
    /// <summary>Native <see cref="IStrings.Status_HandoverFailed_Fmt"/>.</summary>
    public string Status_HandoverFailed_Fmt => "Передача не удалась: {0}";
    /// <summary>Native <see cref="IStrings.Status_PsdReturned_Fmt"/>.</summary>
    public string Status_PsdReturned_Fmt => "{0} изменён — чтение…";
    /// <summary>Native <see cref="IStrings.Status_PsdUpdated_Fmt"/>.</summary>
    public string Status_PsdUpdated_Fmt => "{0} обновлён.";
    /// <summary>Native <see cref="IStrings.Status_PsdBusy_Fmt"/>.</summary>
    public string Status_PsdBusy_Fmt => "{0} ещё занят — сохраните ещё раз или нажмите F5.";
    /// <summary>Native <see cref="IStrings.Status_PsdNoComposite_Fmt"/>.</summary>
    public string Status_PsdNoComposite_Fmt => "В {0} нет сведённого изображения — сохраните в Photoshop с «Максимизировать совместимость».";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_RecipeRemoved_Fmt"/>.
    public string Edit_RecipeRemoved_Fmt => "Удалено обработок: {0}";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_ResetAllHint"/>.
    public string Edit_ResetAllHint => "Сбросить всё — регуляторы, затемнения, кадрирование и угол";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_Save"/>.
    public string Edit_Save => "Сохранить";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_SaveHint"/>.
    public string Edit_SaveHint => "Сохранить обработку и закрыть (E / Ctrl+S) — изменить можно в любой момент";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_SaveMenuHint"/>.
    public string Edit_SaveMenuHint => "Другие варианты сохранения";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_Cancel"/>.
    public string Edit_Cancel => "Отмена";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_CancelHint"/>.
    public string Edit_CancelHint => "Закрыть без сохранения (Esc)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_UnsavedQuestion"/>.
    public string Edit_UnsavedQuestion => "Сохранить обработку?";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_UnsavedDetail"/>.
    public string Edit_UnsavedDetail => "Обработка ещё не сохранена.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_KeepEditingButton"/>.
    public string Edit_KeepEditingButton => "Продолжить правку";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_DiscardButton"/>.
    public string Edit_DiscardButton => "Отбросить";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_RenderTargetOccupied_Fmt"/>.
    public string Edit_RenderTargetOccupied_Fmt => "Не сохранено: «{0}» уже существует.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_ExportFailed_Fmt"/>.
    public string Edit_ExportFailed_Fmt => "Ошибка экспорта: {0}";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Menu_Rotate"/>.
    public string Menu_Rotate => "Повернуть";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_BatchLookProgress_Fmt"/>.
    public string Edit_BatchLookProgress_Fmt => "Применение стиля … {0}/{1}";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_BatchLookDone_Fmt"/>.
    public string Edit_BatchLookDone_Fmt => "Обработано изображений: {0}";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_BatchLookDoneWithErrors_Fmt"/>.
    public string Edit_BatchLookDoneWithErrors_Fmt => "Обработано изображений: {0}, ошибок: {1}";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_BatchLookBlocked_Fmt"/>.
    public string Edit_BatchLookBlocked_Fmt => "Обработано изображений: {0}, пропущено: {1} (имя файла занято)";
    /// <summary>Native <see cref="IStrings.Edit_SaveFailed_Fmt"/>.</summary>
    public string Edit_SaveFailed_Fmt => "Не сохранено: не удалось записать «{0}»";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Menu_RotateCcw"/>.
    public string Menu_RotateCcw => "На 90° против часовой стрелки";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Menu_RotateCw"/>.
    public string Menu_RotateCw => "На 90° по часовой стрелке";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_Look"/>.
    public string Edit_Look => "Стиль";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_Adjust"/>.
    public string Edit_Adjust => "Коррекция";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_ResetLook"/>.
    public string Edit_ResetLook => "Сбросить";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_Strength"/>.
    public string Edit_Strength => "Сила";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_BwFilter"/>.
    public string Edit_BwFilter => "Фильтр";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_Nr"/>.
    public string Edit_Nr => "Шумоподавление";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_NrChroma"/>.
    public string Edit_NrChroma => "Цвет";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_NrLuma"/>.
    public string Edit_NrLuma => "Яркость";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_NrAuto"/>.
    public string Edit_NrAuto => "Авто";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_LookCopied"/>.
    public string Edit_LookCopied => "Стиль скопирован (AltGr+V — вставить)";
    /// <summary>Native <see cref="IStrings.Edit_LookCopiedNone"/>.</summary>
    public string Edit_LookCopiedNone => "Обработка не скопирована — AltGr+V удалит обработки";
    /// <summary>Native <see cref="IStrings.Edit_RawFallbackJpeg"/>.</summary>
    public string Edit_RawFallbackJpeg => "JPEG камеры в полном разрешении";
    /// <summary>Native <see cref="IStrings.Edit_LookCopiedEmpty"/>.</summary>
    public string Edit_LookCopiedEmpty => "Нечего копировать — у снимка только кадрирование, угол или закрашивания";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_LookPasted"/>.
    public string Edit_LookPasted => "Стиль вставлен";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_PasteLook"/>.
    public string Edit_PasteLook => "Вставить стиль";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_Presets"/>.
    public string Edit_Presets => "Стиль";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_ClipboardHint"/>.
    public string Edit_ClipboardHint => "Копировать стиль";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_CopyGesture"/>.
    public string Edit_CopyGesture => "AltGr+C";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_PasteGesture"/>.
    public string Edit_PasteGesture => "AltGr+V";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_StyleMenuHint"/>.
    public string Edit_StyleMenuHint => "Обновить или удалить стиль";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Menu_EditGroup"/>.
    public string Menu_EditGroup => "Обработка";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_NoStylesYet"/>.
    public string Edit_NoStylesYet => "Стили ещё не сохранены";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_ApplyStyle"/>.
    public string Edit_ApplyStyle => "Применить";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_UpdateStyle"/>.
    public string Edit_UpdateStyle => "Обновить";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_SaveStyleAs"/>.
    public string Edit_SaveStyleAs => "Сохранить как…";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_SavePreset"/>.
    public string Edit_SavePreset => "Сохранить";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_PresetNameHint"/>.
    public string Edit_PresetNameHint => "Имя стиля…";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_DeletePreset"/>.
    public string Edit_DeletePreset => "Удалить";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_PresetSaved_Fmt"/>.
    public string Edit_PresetSaved_Fmt => "Стиль «{0}» сохранён";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_PresetApplied_Fmt"/>.
    public string Edit_PresetApplied_Fmt => "Стиль «{0}» применён";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_PresetDeleted_Fmt"/>.
    public string Edit_PresetDeleted_Fmt => "Стиль «{0}» удалён";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_LookMissing_Fmt"/>.
    public string Edit_LookMissing_Fmt => "Лук «{0}» отсутствует на этом компьютере";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Menu_ApplyPreset"/>.
    public string Menu_ApplyPreset => "Стиль";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_Brightness"/>.
    public string Edit_Brightness => "Яркость";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_Contrast"/>.
    public string Edit_Contrast => "Контраст";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_Saturation"/>.
    public string Edit_Saturation => "Насыщенность";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_Warmth"/>.
    public string Edit_Warmth => "Теплота";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_Exposure"/>.
    public string Edit_Exposure => "Экспозиция";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_Tint"/>.
    public string Edit_Tint => "Оттенок";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_Highlights"/>.
    public string Edit_Highlights => "Света";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_Shadows"/>.
    public string Edit_Shadows => "Тени";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_Vignette"/>.
    public string Edit_Vignette => "Виньетка";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_Sharpen"/>.
    public string Edit_Sharpen => "Резкость";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_Structure"/>.
    public string Edit_Structure => "Структура";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_Redact"/>.
    public string Edit_Redact => "Скрыть";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_RedactHint"/>.
    public string Edit_RedactHint => "Растянуть = новая область, маркеры = правка, штырь сверху = поворот, Del = удалить";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_RedactBlur"/>.
    public string Edit_RedactBlur => "Размытие";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_RedactBlack"/>.
    public string Edit_RedactBlack => "Чёрный";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_RedactMosaic"/>.
    public string Edit_RedactMosaic => "Мозаика";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Edit_RedactStrength"/>.
    public string Edit_RedactStrength => "Сила";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Menu_CopyImage"/>.
    public string Menu_CopyImage => "Копировать изображение";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Menu_CopyPath"/>.
    public string Menu_CopyPath => "Копировать путь";

    /// <inheritdoc/> Native copy of <see cref="IStrings.CopyImage_Gesture"/>.
    public string CopyImage_Gesture => "Ctrl+C";

    /// <inheritdoc/> Native copy of <see cref="IStrings.CopyPath_Gesture"/>.
    public string CopyPath_Gesture => "Ctrl+Shift+C";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Menu_Fullscreen"/>.
    public string Menu_Fullscreen => "Полный экран";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Menu_SecondScreen"/>.
    public string Menu_SecondScreen => "Второй монитор";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Menu_SelectAll"/>.
    public string Menu_SelectAll => "Выбрать все";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Menu_ClearSelection"/>.
    public string Menu_ClearSelection => "Снять выделение";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Menu_Undo"/>.
    public string Menu_Undo => "Отменить";

    /// <inheritdoc/> Native copy of <see cref="IStrings.SelectAll_Gesture"/>.
    public string SelectAll_Gesture => "Ctrl+A";

    /// <inheritdoc/> Native copy of <see cref="IStrings.ClearSelection_Gesture"/>.
    public string ClearSelection_Gesture => "Ctrl+D";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Undo_Gesture"/>.
    public string Undo_Gesture => "Ctrl+Z";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Export_QLow"/>.
    public string Export_QLow => "низкое";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Export_QRecommended"/>.
    public string Export_QRecommended => "рекомендуется";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Export_QMax"/>.
    public string Export_QMax => "максимум";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_Title"/>.
    public string Help_Title => "Горячие клавиши";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_Close"/>.
    public string Help_Close => "Кликните вне или Esc для закрытия";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_PrevNextFirstLast"/>.
    public string Help_PrevNextFirstLast => "Предыдущее / Следующее / Первое / Последнее изображение";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_CtrlNavLayer"/>.
    public string Help_CtrlNavLayer => "Навигация по снимкам без смены фокуса, в том числе из дерева папок";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_EnterToggle"/>.
    public string Help_EnterToggle => "Открыть снимок, закрыть снимок";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_KeyEnter"/>.
    public string Help_KeyEnter => "Ввод";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_SetRating"/>.
    public string Help_SetRating => "Установить оценку (0 = сбросить)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_ColorLabels"/>.
    public string Help_ColorLabels => "Цветная метка: красный / жёлтый / зелёный / синий / фиолетовый";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_PickRejectClear"/>.
    public string Help_PickRejectClear => "Выбрать / Отклонить / Сбросить";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_GridView"/>.
    public string Help_GridView => "Сетка";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_LoupeViewWithEsc"/>.
    public string Help_LoupeViewWithEsc => "Лупа (Esc — обратно к сетке)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_FocusTree"/>.
    public string Help_FocusTree => "Фокус на дерево папок";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_ToggleTree"/>.
    public string Help_ToggleTree => "Показать/скрыть папки";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_ToggleRecursive"/>.
    public string Help_ToggleRecursive => "Переключить рекурсивный обход";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_ToggleRawFilter"/>.
    public string Help_ToggleRawFilter => "Переключить фильтр RAW (все / без RAW / только RAW)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_DateFilter"/>.
    public string Help_DateFilter => "Фильтр по дате вкл/выкл";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_OpenRoot"/>.
    public string Help_OpenRoot => "Открыть корневую папку…";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_CopyImage"/>.
    public string Help_CopyImage => "Копировать изображение в буфер";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_CopyPath"/>.
    public string Help_CopyPath => "Копировать путь к файлу";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_ToggleHelp"/>.
    public string Help_ToggleHelp => "Переключить эту справку";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_ToggleFullscreen"/>.
    public string Help_ToggleFullscreen => "Переключить полноэкранный режим";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_ToggleSecondaryDisplay"/>.
    public string Help_ToggleSecondaryDisplay => "Лупа на 2-м мониторе (только при нескольких мониторах)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_CloseEsc"/>.
    public string Help_CloseEsc => "Закрыть справку / лупу";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_MouseWheel"/>.
    public string Help_MouseWheel => "Навигация по снимкам";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_CtrlClick"/>.
    public string Help_CtrlClick => "Переключить элемент в выделении";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_ShiftClick"/>.
    public string Help_ShiftClick => "Расширить диапазон выделения";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_SelectAll"/>.
    public string Help_SelectAll => "Выделить всё";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_Deselect"/>.
    public string Help_Deselect => "Снять выделение";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_Delete"/> (Windows-conventional word for Move to Recycle Bin).
    public string Help_Delete => "В корзину (один или выделение)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_Undo"/>.
    public string Help_Undo => "Отменить последнюю оценку";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_KeyMouseWheel"/>.
    public string Help_KeyMouseWheel => "Колесо мыши";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_KeyCtrlWheel"/>.
    public string Help_KeyCtrlWheel => "Ctrl+Колесо";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_KeyCtrlNav"/>.
    public string Help_KeyCtrlNav => "Ctrl+клавиши навигации";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_KeySingleClick"/>.
    public string Help_KeySingleClick => "Клик";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_KeyDoubleClick"/>.
    public string Help_KeyDoubleClick => "Двойной клик";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_KeyCtrlF"/>.
    public string Help_KeyCtrlF => "Ctrl+F / F3";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_KeyCtrlClick"/>.
    public string Help_KeyCtrlClick => "Ctrl+клик";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_KeyCtrlA"/>.
    public string Help_KeyCtrlA => "Ctrl+A";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_KeyCtrlD"/>.
    public string Help_KeyCtrlD => "Ctrl+D";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_KeyCtrlZ"/>.
    public string Help_KeyCtrlZ => "Ctrl+Z";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_KeyCtrlO"/>.
    public string Help_KeyCtrlO => "Ctrl+O";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_KeyCtrlC"/>.
    public string Help_KeyCtrlC => "Ctrl+C";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_KeyCtrlShiftC"/>.
    public string Help_KeyCtrlShiftC => "Ctrl+Shift+C";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_CtrlWheel"/>.
    public string Help_CtrlWheel => "Увеличить / уменьшить";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_SingleClick"/> (toggle 100%/Fit).
    public string Help_SingleClick => "100 % / По размеру (лупа)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_DoubleClick"/> (DoubleClick = back to grid).
    public string Help_DoubleClick => "Назад в сетку (лупа)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_ToggleExif"/>.
    public string Help_ToggleExif => "EXIF-панель вкл/выкл (лупа)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_Histogram"/>.
    public string Help_Histogram => "Гистограмма вкл/выкл (лупа)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_Compare"/>.
    public string Help_Compare => "Сравнение вкл/выкл (лупа)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_Promote"/>.
    public string Help_Promote => "Сделать кандидата эталоном (сравнение)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_Swap"/>.
    public string Help_Swap => "Поменять кандидата и эталон (сравнение)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_SwitchSide"/>.
    public string Help_SwitchSide => "Сменить активную сторону (сравнение)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Compare_Candidate"/>.
    public string Compare_Candidate => "Кандидат";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Compare_Reference"/>.
    public string Compare_Reference => "Эталон";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Status_CompareNeedsTwo"/>.
    public string Status_CompareNeedsTwo => "Для сравнения нужно минимум 2 изображения.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_CompareHeader"/>.
    public string Settings_CompareHeader => "Сравнение";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_CompareCandidateSide"/>.
    public string Settings_CompareCandidateSide => "Сторона кандидата";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_CompareSideLeft"/>.
    public string Settings_CompareSideLeft => "Слева";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_CompareSideRight"/>.
    public string Settings_CompareSideRight => "Справа";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_CompareZoomSync"/>.
    public string Settings_CompareZoomSync => "Синхр. масштаб/панор.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_ExifHeader"/>.
    public string Settings_ExifHeader => "Метаданные EXIF";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_ExifEnabled"/>.
    public string Settings_ExifEnabled => "Сортировка и фильтр по EXIF";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_ExifEnabled_Tooltip"/>.
    public string Settings_ExifEnabled_Tooltip => "Читает метаданные камеры (камера, объектив, ISO, дата съёмки) в фоне, " +
         "чтобы по ним можно было сортировать и фильтровать. По умолчанию выключено.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_Group_Navigation"/>.
    public string Help_Group_Navigation => "Навигация";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_Group_View"/>.
    public string Help_Group_View => "Вид";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_Group_Compare"/>.
    public string Help_Group_Compare => "Сравнение";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_Group_Search"/>.
    public string Help_Group_Search => "Поиск";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_Group_Mouse"/>.
    public string Help_Group_Mouse => "Мышь";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_Search_OpenReopen"/>.
    public string Help_Search_OpenReopen => "Открыть поиск (F3 — с последним запросом)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_Search_Navigate"/>.
    public string Help_Search_Navigate => "Перемещение по результатам";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_Search_Activate"/>.
    public string Help_Search_Activate => "Открыть выделенный результат";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_Search_Close"/>.
    public string Help_Search_Close => "Закрыть поиск";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_Refresh"/>.
    public string Help_Refresh => "Пересканировать папку (файлы + оценки)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_Group_Rating"/>.
    public string Help_Group_Rating => "Оценка";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_Group_Selection"/>.
    public string Help_Group_Selection => "Выделение";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_Group_Files"/>.
    public string Help_Group_Files => "Файлы и буфер обмена";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Help_Group_Help"/>.
    public string Help_Group_Help => "Справка";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Exif_Title"/>.
    public string Exif_Title => "EXIF";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Exif_Camera"/>.
    public string Exif_Camera => "Камера";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Exif_Lens"/>.
    public string Exif_Lens => "Объектив";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Exif_FocalLength"/>.
    public string Exif_FocalLength => "Фокус.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Exif_Aperture"/>.
    public string Exif_Aperture => "Диафрагма";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Exif_Shutter"/>.
    public string Exif_Shutter => "Выдержка";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Exif_Iso"/> (Latin tech term).
    public string Exif_Iso => "ISO";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Exif_ExposureBias"/>.
    public string Exif_ExposureBias => "Экспокорр.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Exif_DateTaken"/>.
    public string Exif_DateTaken => "Дата съёмки";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Exif_FileDate"/>.
    public string Exif_FileDate => "Дата файла";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Exif_PixelSize"/>.
    public string Exif_PixelSize => "Пиксели";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Exif_FileSize"/>.
    public string Exif_FileSize => "Размер файла";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Exif_Artist"/>.
    public string Exif_Artist => "Фотограф";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Exif_Copyright"/>.
    public string Exif_Copyright => "Авторские права";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Exif_Empty"/>.
    public string Exif_Empty => "Нет данных EXIF.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_Title"/>.
    public string Settings_Title => "Настройки";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_CacheHeader"/>.
    public string Settings_CacheHeader => "Кэш";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_CachePath"/>.
    public string Settings_CachePath => "Путь к кэшу";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_CacheSize"/>.
    public string Settings_CacheSize => "Размер кэша";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_CacheCalculating"/>.
    public string Settings_CacheCalculating => "подсчёт…";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_CacheClearing"/>.
    public string Settings_CacheClearing => "очистка…";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_CacheEmpty"/>.
    public string Settings_CacheEmpty => "пусто";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_ClearCache"/>.
    public string Settings_ClearCache => "Очистить кэш";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_CacheCleared"/>.
    public string Settings_CacheCleared => "Кэш очищен.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_GridHeader"/>.
    public string Settings_GridHeader => "Сетка";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_Columns"/>.
    public string Settings_Columns => "Столбцы";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_ColumnsAuto"/>.
    public string Settings_ColumnsAuto => "Авто";

    // 1.8.5 — native SORT UI.
    /// <summary>Native <see cref="IStrings.Settings_SortBy"/>.</summary>
    public string Settings_SortBy => "Сортировать по";
    /// <summary>Native <see cref="IStrings.Settings_SortName"/>.</summary>
    public string Settings_SortName => "Имени";
    /// <summary>Native <see cref="IStrings.Settings_SortDate"/>.</summary>
    public string Settings_SortDate => "Дате файла";
    /// <summary>Native <see cref="IStrings.Settings_SortRating"/>.</summary>
    public string Settings_SortRating => "Рейтингу";
    /// <summary>Native <see cref="IStrings.Settings_SortColor"/>.</summary>
    public string Settings_SortColor => "Цвету";
    /// <summary>Native <see cref="IStrings.Settings_SortSize"/>.</summary>
    public string Settings_SortSize => "Размеру";
    /// <summary>Native <see cref="IStrings.Settings_SortDateTaken"/>.</summary>
    public string Settings_SortDateTaken => "Дате съёмки";
    /// <summary>Native <see cref="IStrings.Settings_SortAsc"/>.</summary>
    public string Settings_SortAsc => "По возрастанию";
    /// <summary>Native <see cref="IStrings.Settings_SortDesc"/>.</summary>
    public string Settings_SortDesc => "По убыванию";
    /// <summary>Native <see cref="IStrings.Filter_SortTooltip"/>.</summary>
    public string Filter_SortTooltip => "Сортировка";
    /// <summary>Native <see cref="IStrings.Menu_Sort"/>.</summary>
    public string Menu_Sort => "Сортировка…";
    /// <summary>Native <see cref="IStrings.Menu_Columns"/>.</summary>
    public string Menu_Columns => "Столбцы";
    /// <summary>Native <see cref="IStrings.Sort_Gesture"/>.</summary>
    public string Sort_Gesture => "Shift+O";
    /// <summary>Native <see cref="IStrings.Help_Sort"/>.</summary>
    public string Help_Sort => "Открыть сортировку";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_Recursive"/>.
    public string Settings_Recursive => "Рекурсивно (включая подпапки)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_ShootDepth"/>.
    public string Settings_ShootDepth => "Глубина групп:";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_CloudMode"/>.
    public string Settings_CloudMode => "Облачные миниатюры";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_CloudMode_Tooltip"/>.
    public string Settings_CloudMode_Tooltip => "Как FlashView загружает миниатюры для облачных файлов " +
         "(OneDrive, Dropbox, Nextcloud). «Выкл»: без автозагрузки — в сетке " +
         "показан значок облака, изображение загружается только при прямом " +
         "открытии. «Предпросмотр»: при открытии папки загружаются первые N " +
         "изображений, клик загружает ещё одну плитку. «Загрузить все»: все " +
         "миниатюры загружаются при прокрутке (отключает Files-On-Demand).";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_CloudMode_Off"/>.
    public string Settings_CloudMode_Off => "Выкл";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_CloudMode_Preview"/>.
    public string Settings_CloudMode_Preview => "Предпросмотр";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_CloudMode_On"/>.
    public string Settings_CloudMode_On => "Загрузить все";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_CloudPreviewCount"/>.
    public string Settings_CloudPreviewCount => "Кол-во предпросмотра:";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_WindowHeader"/>.
    public string Settings_WindowHeader => "Окно";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_SingleWindow"/>.
    public string Settings_SingleWindow => "Одно окно (закрывает другие экземпляры при запуске)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_FileAssocHeader"/>.
    public string Settings_FileAssocHeader => "Связь с файлами";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_Register"/>.
    public string Settings_Register => "Зарегистрировать";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_Unregister"/>.
    public string Settings_Unregister => "Отменить регистрацию";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_RegisterTooltip"/>.
    public string Settings_RegisterTooltip => "Предлагать FlashView в меню «Открыть с помощью» для изображений и RAW-файлов";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_RegisterSuccess"/>.
    public string Settings_RegisterSuccess => "Зарегистрировано. Windows → Открыть с помощью → FlashView.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_RegisterFailed"/>.
    public string Settings_RegisterFailed => "Ошибка: ";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_UnregisterSuccess"/>.
    public string Settings_UnregisterSuccess => "Регистрация отменена.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_FileAssocNote"/>.
    public string Settings_FileAssocNote => "Применяется только к текущему пользователю Windows. На общем ПК каждый пользователь должен зарегистрировать отдельно.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Settings_SelectCacheDialog"/>.
    public string Settings_SelectCacheDialog => "Выберите папку кэша";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Status_Loading_Fmt"/>.
    public string Status_Loading_Fmt => "Загрузка {0}…";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Status_ImagesCached_Fmt"/>.
    public string Status_ImagesCached_Fmt => "{0} изображений (из кэша)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Status_Scanning_Fmt"/>.
    public string Status_Scanning_Fmt => "Сканирование… {0} изображений";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Status_ImagesTimed_Fmt"/>.
    public string Status_ImagesTimed_Fmt => "{0} изображений (первое: {1} мс, всего: {2} мс)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Status_ImagesUpdated_Fmt"/>.
    public string Status_ImagesUpdated_Fmt => "{0} изображений (обновлено)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Status_DeletedSingle_Fmt"/> (Windows-conventional word for Move to Recycle Bin).
    public string Status_DeletedSingle_Fmt => "Удалено: {0}  →  Корзина";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Status_DeletedMultiple_Fmt"/>.
    public string Status_DeletedMultiple_Fmt => "Удалено {0} файлов  →  Корзина";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Status_DeletedMixed_Fmt"/>.
    public string Status_DeletedMixed_Fmt => "Удалено {0}, оставлено {1}";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Status_Decoding"/> (Russian-stylized ellipsis).
    public string Status_Decoding => "декодирование…";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Status_DecodeFailed"/> (Unicode warning sign).
    public string Status_DecodeFailed => "⚠ ошибка декодирования";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Status_DecodeTimeout_Fmt"/>.
    public string Status_DecodeTimeout_Fmt => "Таймаут декодирования: {0}";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Status_DecodeError_Fmt"/>.
    public string Status_DecodeError_Fmt => "Ошибка декодирования: {0}";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Status_RawNoJpeg_Fmt"/> (Latin "RAW" abbreviation kept).
    public string Status_RawNoJpeg_Fmt => "В RAW нет встроенного JPEG: {0}";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Status_CodecMissing"/>.
    public string Status_CodecMissing => "Нет кодека HEIC — установите «Расширения для изображений HEIF» и «Расширения для видео HEVC» из Microsoft Store";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Status_ImageCopied"/>.
    public string Status_ImageCopied => "изображение скопировано (буфер обмена)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Status_PathCopied"/>.
    public string Status_PathCopied => "путь скопирован (буфер обмена)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Status_ClipboardError_Fmt"/>.
    public string Status_ClipboardError_Fmt => "Ошибка буфера обмена: {0}";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Status_SelectedSuffix_Fmt"/>.
    public string Status_SelectedSuffix_Fmt => "выделено: {0}";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Status_BatchProgress_Fmt"/>.
    public string Status_BatchProgress_Fmt => "⟳ {0} {1}/{2} · {3} в очереди";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Status_BatchProgressSimple_Fmt"/>.
    public string Status_BatchProgressSimple_Fmt => "⟳ {0} {1}/{2}";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Status_BatchResultSingle_Fmt"/> (Latin "Ctrl+Z" kept).
    public string Status_BatchResultSingle_Fmt => "{0}: {1} · Ctrl+Z для отмены";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Status_BatchResultMultiple_Fmt"/>.
    public string Status_BatchResultMultiple_Fmt => "{0}: {1} файлов · Ctrl+Z для отмены";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Status_Undone_Fmt"/>.
    public string Status_Undone_Fmt => "Отменено: {0}";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Status_UndoneMultiple_Fmt"/>.
    public string Status_UndoneMultiple_Fmt => "Отменено: {0} на {1} файлах";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Status_StartupError_Fmt"/>.
    public string Status_StartupError_Fmt => "Ошибка запуска: {0}";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Status_OpeningRoot_Fmt"/>.
    public string Status_OpeningRoot_Fmt => "Открытие {0} …";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Status_RootUnavailable_Fmt"/>.
    public string Status_RootUnavailable_Fmt => "Недоступно: {0}";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Status_XmpWriteErrors_Fmt"/>.
    public string Status_XmpWriteErrors_Fmt => "Ошибка записи: оценки не сохранены ({0})";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Status_FitSuffix"/>.
    public string Status_FitSuffix => "по размеру";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Status_CachedSuffix"/>.
    public string Status_CachedSuffix => "кэш";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Status_FullResLoading"/> (Russian-stylized ellipsis).
    public string Status_FullResLoading => "загрузка полного разрешения…";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Status_FullResSuffix"/>.
    public string Status_FullResSuffix => "полное разрешение";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Status_SearchHiddenByFilter"/>.
    public string Status_SearchHiddenByFilter => "Совпадение скрыто активным фильтром";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Status_ReadingRatings_Fmt"/>.
    public string Status_ReadingRatings_Fmt => "Чтение оценок… {0}/{1}";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Status_ReadingRatingsWithMatches_Fmt"/>.
    public string Status_ReadingRatingsWithMatches_Fmt => "Чтение оценок… {0}/{1} ({2} совпадений)";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Verb_ClearRating"/>.
    public string Verb_ClearRating => "Сбросить оценку";

    /// <inheritdoc/> Native copy of <see cref="IStrings.Verb_Rate_Fmt"/>.
    public string Verb_Rate_Fmt => "Оценка {0}★";

    // Native verbs for the color-label / flag undo+status messages.
    public string Verb_ClearLabel => "Сбросить метку";
    /// <summary>
    /// The text is a composite format string with one placeholder, {0}. Whatever formats it has to
    /// pass at least one argument, or string.Format throws a FormatException.
    /// </summary>
    public string Verb_Label_Fmt => "Метка {0}";
    /// <summary>
    /// Pick, reject and clear-flags are plain infinitive phrases with no placeholder, in the same
    /// style as Verb_ClearRating. They can be used as they are, without formatting.
    /// </summary>
    public string Verb_Pick => "Выбрать";
    public string Verb_Reject => "Отклонить";
    /// <summary>
    /// This is a noun phrase ("insertion of a style") and not an infinitive like its neighbours.
    /// Its wording matches Edit_LookPasted, so the undo and status text uses the same word as the
    /// paste feedback.
    /// </summary>
    public string Verb_ApplyLook => "Вставка стиля";
    /// <summary>
    /// This noun phrase mirrors Verb_ApplyLook. "Обработка" is the same term that Edit_RemoveRecipe
    /// and Confirm_RemoveEdits_Fmt use, so the wording stays consistent across the removal
    /// messages.
    /// </summary>
    public string Verb_RemoveEdit => "Удаление обработки";
    public string Verb_ClearFlags => "Сбросить флаги";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_AppTitle"/>.
    public string License_AppTitle => "FlashView";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_ExpiredMessage"/>.
    public string License_ExpiredMessage => "Срок тестовой лицензии истёк.\n\n" +
         "Спасибо — пожалуйста, скачайте новую версию.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_WarningDays_Fmt"/>.
    public string License_WarningDays_Fmt => "Тестовая сборка истекает через {0} дн. ({1})";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_WarningDay_Fmt"/>.
    public string License_WarningDay_Fmt => "Тестовая сборка истекает через 1 день ({0})";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_UnhandledError_Fmt"/>.
    public string License_UnhandledError_Fmt => "Необработанная ошибка интерфейса: {0}";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_Buy"/>.
    public string License_Buy => "Купить";

    /// <inheritdoc/> Native copy of <see cref="IStrings.About_TrialTermsLink"/>.
    public string About_TrialTermsLink => "Условия использования";

    /// <inheritdoc/> Russian locale identifier.
    public string LangCode => "ru";

    // ---- Lockdown ----

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_KeyEntry_Title"/>.
    public string License_KeyEntry_Title => "Активация лицензии";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_KeyEntry_Prompt"/>.
    public string License_KeyEntry_Prompt => "Введите ключ лицензии, полученный по электронной почте.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_KeyEntry_KeyLabel"/>.
    public string License_KeyEntry_KeyLabel => "Ключ";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_KeyEntry_KeyPlaceholder"/>.
    public string License_KeyEntry_KeyPlaceholder => "FV-XXXX-XXXX-XXXX-XXXX";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_KeyEntry_Activate"/>.
    public string License_KeyEntry_Activate => "Активировать";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_KeyEntry_Activating"/>.
    public string License_KeyEntry_Activating => "Активация ...";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_KeyEntry_InvalidFormat"/>.
    public string License_KeyEntry_InvalidFormat => "Неверный формат.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_Result_Success_Fmt"/>.
    public string License_Result_Success_Fmt => "Лицензия активирована для {0}.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_Result_InvalidKeyFormat"/>.
    public string License_Result_InvalidKeyFormat => "Неверный формат ключа.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_Result_NotFound"/>.
    public string License_Result_NotFound => "Ключ недействителен или неизвестен.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_Result_ForceBudgetExhausted"/>.
    public string License_Result_ForceBudgetExhausted => "Лимит активаций на этот год исчерпан. Обратитесь в поддержку.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_Result_Revoked_Fmt"/>.
    public string License_Result_Revoked_Fmt => "Лицензия отозвана ({0}).";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_Result_Expired"/>.
    public string License_Result_Expired => "Срок лицензии истёк.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_Result_NetworkError"/>.
    public string License_Result_NetworkError => "Не удалось связаться с сервером. Повторите попытку позже.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_Result_ServerError"/>.
    public string License_Result_ServerError => "Ошибка сервера. Повторите попытку позже.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_Result_UnexpectedResponse"/>.
    public string License_Result_UnexpectedResponse => "Неожиданный ответ сервера.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_SlotBusy_Title"/>.
    public string License_SlotBusy_Title => "Лицензия уже активна";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_SlotBusy_Message"/>.
    public string License_SlotBusy_Message => "Эта лицензия активна на другом компьютере. Перенести активацию на этот компьютер? Другой компьютер потеряет доступ.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_SlotBusy_ForceButton"/>.
    public string License_SlotBusy_ForceButton => "Перенести сюда";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_Lockout_Title"/>.
    public string License_Lockout_Title => "Требуется лицензия";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_Lockout_DemoExpired_Fmt"/>.
    public string License_Lockout_DemoExpired_Fmt => "{0}-дневный пробный период истёк.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_Lockout_TimedExpired_Fmt"/>.
    public string License_Lockout_TimedExpired_Fmt => "Пресс-лицензия истекла {0}.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_Lockout_Revoked_Fmt"/>.
    public string License_Lockout_Revoked_Fmt => "Эта лицензия отозвана ({0}).";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_Lockout_InvalidCert"/>.
    public string License_Lockout_InvalidCert => "Данные лицензии повреждены. Пожалуйста, активируйте заново.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_Lockout_IdentityMismatch"/>.
    public string License_Lockout_IdentityMismatch => "Лицензия активирована на другом компьютере.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_Lockout_MajorMismatch_Fmt"/>.
    public string License_Lockout_MajorMismatch_Fmt => "Эта версия FlashView требует более новую лицензию.\n" +
         "Ваша текущая лицензия для v{0}.x.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_Lockout_EnterKey"/>.
    public string License_Lockout_EnterKey => "Ввести ключ";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_Lockout_Reactivate"/>.
    public string License_Lockout_Reactivate => "Активировать здесь";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_Lockout_Quit"/>.
    public string License_Lockout_Quit => "Выйти";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_About_RegisteredFor_Fmt"/>.
    public string License_About_RegisteredFor_Fmt => "Лицензия для {0}";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_About_Lifetime_Fmt"/>.
    public string License_About_Lifetime_Fmt => "Бессрочная лицензия для v{0}.x";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_About_TimedActive_Fmt"/>.
    public string License_About_TimedActive_Fmt => "Пресс-лицензия действительна до {0}";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_About_Demo_Fmt"/>.
    public string License_About_Demo_Fmt => "Демо: осталось {0} дн.";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_About_DemoDay"/>.
    public string License_About_DemoDay => "Демо: остался 1 день";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_About_DemoExpired"/>.
    public string License_About_DemoExpired => "Демо завершено";

    /// <inheritdoc/> Native copy of <see cref="IStrings.License_About_TimedExpired"/>.
    public string License_About_TimedExpired => "Пресс-лицензия истекла";

    /// <summary>Native <see cref="IStrings.Main_Edit"/>.</summary>
    public string Main_Edit => "Обработка";
    /// <summary>Native <see cref="IStrings.Main_Edit_Tooltip"/>.</summary>
    public string Main_Edit_Tooltip => "Обработать снимок — кадрирование, экспозиция, цвет (E)";

    /// <summary>Native <see cref="IStrings.License_Edition_Pro"/>.</summary>
    public string License_Edition_Pro => "FlashView Pro";
    /// <summary>Native <see cref="IStrings.License_Edition_Standard"/>.</summary>
    public string License_Edition_Standard => "FlashView Standard";
    /// <summary>Native <see cref="IStrings.License_About_Edition_Fmt"/>.</summary>
    public string License_About_Edition_Fmt => "{0} — {1}";
    /// <summary>Native <see cref="IStrings.License_EditIsPro"/>.</summary>
    public string License_EditIsPro => "Редактирование доступно в FlashView Pro.";
    /// <summary>Native <see cref="IStrings.License_EditIsProTooltip"/>.</summary>
    public string License_EditIsProTooltip => "Редактирование доступно в FlashView Pro. Существующие правки остаются видимыми.";

    /// <summary>Native <see cref="IStrings.License_Release_Button"/>.</summary>
    public string License_Release_Button => "Освободить лицензию";
    /// <summary>Native <see cref="IStrings.License_Release_Confirm_Title"/>.</summary>
    public string License_Release_Confirm_Title => "Освободить лицензию?";
    /// <summary>Native <see cref="IStrings.License_Release_Confirm_Message"/>.</summary>
    public string License_Release_Confirm_Message => "Этот компьютер будет дерегистрирован. Лицензию (из письма с лицензионным ключом) можно затем активировать на другом компьютере. Демо-период не сбрасывается.";
    /// <summary>Native <see cref="IStrings.License_Release_Success"/>.</summary>
    public string License_Release_Success => "Лицензия освобождена.";
    /// <summary>Native <see cref="IStrings.License_Release_Failure_Fmt"/>.</summary>
    public string License_Release_Failure_Fmt => "Ошибка освобождения: {0}";

    // Update cycle — native copies.
    /// <summary>Native <see cref="IStrings.Update_DialogTitle"/>.</summary>
    public string Update_DialogTitle => "Обновление FlashView";
    /// <summary>Native <see cref="IStrings.Update_OptionalMessage_Fmt"/>.</summary>
    public string Update_OptionalMessage_Fmt => "Доступна версия {0}.";
    /// <summary>Native <see cref="IStrings.Update_ForceMessage_Fmt"/>.</summary>
    public string Update_ForceMessage_Fmt => "Эта версия ({0}) больше не поддерживается.\nПожалуйста, скачайте новую версию {1}.";
    /// <summary>Native <see cref="IStrings.Update_InstallNow"/>.</summary>
    public string Update_InstallNow => "Обновить и перезапустить";
    /// <summary>Native <see cref="IStrings.Update_Downloading_Fmt"/>.</summary>
    public string Update_Downloading_Fmt => "Загрузка обновления… {0}%";
    /// <summary>Native <see cref="IStrings.Update_Downloading"/>.</summary>
    public string Update_Downloading => "Загрузка обновления…";
    /// <summary>Native <see cref="IStrings.Update_Verifying"/>.</summary>
    public string Update_Verifying => "Проверка подписи…";
    /// <summary>Native <see cref="IStrings.Update_Installing"/>.</summary>
    public string Update_Installing => "Установка…";
    /// <summary>Native <see cref="IStrings.Update_Failed"/>.</summary>
    public string Update_Failed => "Обновление не удалось. Открыть страницу загрузки?";
    /// <summary>Native <see cref="IStrings.Update_UpgradeAvailableMessage_Fmt"/>.</summary>
    public string Update_UpgradeAvailableMessage_Fmt => "Доступна версия {0}.\n" +
         "Ваша лицензия не покрывает эту версию — требуется обновление до лицензии v{1}.\n" +
         "Открыть страницу загрузки?";
    /// <summary>Native <see cref="IStrings.Update_CheckButton"/>.</summary>
    public string Update_CheckButton => "Проверить обновления";
    /// <summary>Native <see cref="IStrings.Update_CheckInProgress"/>.</summary>
    public string Update_CheckInProgress => "Проверка…";
    /// <summary>Native <see cref="IStrings.Update_UpToDate"/>.</summary>
    public string Update_UpToDate => "Актуально";

    // Bench — native copies.
    public string Bench_Title => "FlashView Bench";
    /// <summary>
    /// The folder path bench/results/ is kept in Latin and is not translated, so the text names the
    /// folder exactly as it is spelled on disk.
    /// </summary>
    public string Bench_Running => "Бенчмарк выполняется… см. bench/results/";

    // Search — native copies.
    /// <summary>Native <see cref="IStrings.Search_Placeholder"/>.</summary>
    public string Search_Placeholder => "Папка или имя файла…";
    /// <summary>Native <see cref="IStrings.Search_Folders"/>.</summary>
    public string Search_Folders => "Папки";
    /// <summary>Native <see cref="IStrings.Search_Files"/>.</summary>
    public string Search_Files => "Файлы";
    /// <summary>Native <see cref="IStrings.Search_Hint_MinChars_Fmt"/>.</summary>
    public string Search_Hint_MinChars_Fmt => "Введите минимум {0} символа";
    /// <summary>Native <see cref="IStrings.Search_Hint_NoMatch"/>.</summary>
    public string Search_Hint_NoMatch => "Совпадений нет";
    /// <summary>Native <see cref="IStrings.Search_AndMore_Fmt"/>.</summary>
    public string Search_AndMore_Fmt => "… и ещё {0}";
    /// <summary>Native <see cref="IStrings.Search_SelectInGrid"/>.</summary>
    public string Search_SelectInGrid => "Выбрать";
    /// <summary>Native <see cref="IStrings.Search_FilterInGrid"/>.</summary>
    public string Search_FilterInGrid => "Фильтр";
    /// <summary>Native <see cref="IStrings.Search_SelectedCount_Fmt"/>.</summary>
    public string Search_SelectedCount_Fmt => "Выбрано: {0}";

    // Slideshow — native copies (Russian-stylized ellipsis).
    /// <summary>Native <see cref="IStrings.Slideshow_PlayTooltip"/>.</summary>
    public string Slideshow_PlayTooltip => "Запустить слайд-шоу (S)";

    /// <summary>Native <see cref="IStrings.Slideshow_PauseTooltip"/>.</summary>
    public string Slideshow_PauseTooltip => "Пауза слайд-шоу (S)";

    /// <summary>Native <see cref="IStrings.Slideshow_ExitTooltip"/>.</summary>
    public string Slideshow_ExitTooltip => "Выйти из слайд-шоу (Esc)";

    /// <summary>Native <see cref="IStrings.Slideshow_SpeedLabel_Fmt"/>.</summary>
    public string Slideshow_SpeedLabel_Fmt => "{0} с";

    /// <summary>Native <see cref="IStrings.Slideshow_SpeedTooltip"/>.</summary>
    public string Slideshow_SpeedTooltip => "Секунд на изображение";

    /// <summary>Native <see cref="IStrings.Slideshow_HelpKeyDescription"/>.</summary>
    public string Slideshow_HelpKeyDescription => "Слайд-шоу: воспроизведение/пауза";

    /// <summary>Native <see cref="IStrings.Settings_SlideshowInterval"/>.</summary>
    public string Settings_SlideshowInterval => "Интервал слайд-шоу";

    /// <summary>Native <see cref="IStrings.Settings_SlideshowInterval_Tooltip"/>.</summary>
    public string Settings_SlideshowInterval_Tooltip => "Секунд на изображение в слайд-шоу (1–30 с)";
}
