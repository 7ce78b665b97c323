/*
 * Checks start-up and import rules. StartRules.FromArgs maps a command-line argument to an image
 * to open, a folder to open, or neither. IsOtherInstance decides which running windows a
 * single-window start closes. NameTemplate.Problem returns null for a usable import template or
 * the localized message naming its fault, with file choosing file-name rules over folder rules.
 */
using FlashView.App.Localization;
using FlashView.App.Services;

namespace FlashView.Tests.Start;

public sealed class StartTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("fv-start-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void A_file_argument_opens_the_image_a_folder_the_root_and_else_the_session()
    {
        var file = Path.Combine(_dir, "a.jpg");
        File.WriteAllBytes(file, [1]);

        // An existing file fills the first slot, an existing folder the second.
        Assert.Equal((file, null), StartRules.FromArgs([file]));
        Assert.Equal((null, _dir), StartRules.FromArgs([_dir]));
        Assert.Equal((null, null), StartRules.FromArgs([]));
        // A path that does not exist is treated like no argument, so the session is used.
        Assert.Equal((null, null), StartRules.FromArgs([Path.Combine(_dir, "gone.jpg")]));
    }

    [Theory]
    [InlineData(7, 1, true)]
    [InlineData(5, 1, false)]
    [InlineData(7, 2, false)]
    public void Single_window_closes_the_other_instances_of_this_session_only(int id, int session, bool closes)
        => Assert.Equal(closes, StartRules.IsOtherInstance(id, session, ownId: 5, ownSessionId: 1));

    [Fact]
    public void The_import_dialog_names_what_is_wrong_with_a_template()
    {
        Assert.Null(NameTemplate.Problem("{YYYY}-{MM} Trip", file: false));
        // Messages that name a token are formatted with that token. These folder cases reject a
        // time token, a filename token and a counter.
        Assert.Equal(string.Format(L.S.Import_Template_NoTime, "{hh}"), NameTemplate.Problem("Trip {hh}", false));
        Assert.Equal(string.Format(L.S.Import_Template_NoFileName, "{filename}"), NameTemplate.Problem("{filename}", false));
        Assert.Equal(string.Format(L.S.Import_Template_NoCounter, "{##}"), NameTemplate.Problem("x{##}", false));
        // The unclosed fragment runs to the end of the text, so "{MM" is what gets named.
        Assert.Equal(string.Format(L.S.Import_Template_Unclosed, "{MM"), NameTemplate.Problem("{YYYY}{MM", false));
        Assert.Equal(L.S.Import_Template_Empty, NameTemplate.Problem("a{}", true));
        Assert.Equal(string.Format(L.S.Import_Template_Unknown, "{date}"), NameTemplate.Problem("{date}_{###}", true));
        Assert.Null(NameTemplate.Problem("{YYYY}{MM}{DD}_{###}", file: true));
        // A file pattern made only of date and time tokens, with no counter, is rejected as not
        // unique.
        Assert.Equal(L.S.Import_Pattern_NotUnique, NameTemplate.Problem("{YYYY}-{hh}{mm}{ss}", true));
        // A pattern with only a space, a dot and a space counts as empty.
        Assert.Equal(L.S.Import_Pattern_Empty, NameTemplate.Problem(" . ", true));
    }
}
