/*
 * Runs the Survey Archive web part end to end against one Site fixture, which xUnit shares by all
 * tests of the class. The constructor runs before every test and puts back the example content
 * file and web.config, so each test starts from the example data. Pages written earlier stay in
 * the folder, but every test that requests a page writes it itself. Data is changed by string
 * replacement in the copied SharePoint.xml, which the stub loads again for each request, and
 * checks are made on fragments of the returned HTML.
 */
using System;
using System.Collections.Generic;

namespace ValsaTo.Tests
{
    public class SurveyArchiveTests : IClassFixture<Site>
    {
        private const string Content = "App_Data/SharePoint.xml";
        private Site _Site;

        public SurveyArchiveTests(Site site)
        {
            _Site = site;
            // Undoes edits and deletions made by earlier tests; Config with no settings rewrites
            // web.config only if a test added appSettings.
            _Site.Write(Content, _Site.Example(Content));
            _Site.Config("");
        }

        private void EditContent(string oldValue, string newValue)
        {
            _Site.Write(Content, _Site.Read(Content).Replace(oldValue, newValue));
        }

        [Fact]
        public void PastPollsShowAsBarCharts()
        {
            string html = _Site.Get("");

            Assert.Contains("Where shall we eat?<br><span style='color:green'>01/02/2026</span>", html);
            Assert.Contains("Total Votes: 10", html);
            // Pizza has 5 of the 10 votes, so the filled bar and the padding bar after it are each
            // 67px wide.
            Assert.Contains("Pizza<br/><img src='/_layouts/15/images/AESurveyWebpart/Bar7.jpg' style='width:67px' height='5'", html);
            Assert.Contains("<img src='/_layouts/15/images/AESurveyWebpart/Bar0.gif' style='width:67px' height='5'", html);
            Assert.Contains(">50%</td><td class=AEQPresult VALIGN=bottom WIDTH=8% ALIGN=RIGHT style='color:#00B000;'>(5)</td>", html);

            // The new values are XML-escaped in the attribute, so the stub hands the part raw
            // markup and an empty answer with 0 votes; the checks below need it HTML-encoded on
            // output.
            EditContent("Question=\"Where shall we eat?\" Answers=\"Pizza;Sushi;Salad\" Response=\"5;3;2\"", "Question=\"Where &lt;i&gt;shall&lt;/i&gt; we eat?\" Answers=\"Pizza;;Sushi &amp; &lt;b&gt;Rolls&lt;/b&gt;;Salad\" Response=\"5;0;3;2\"");
            EditContent("Response=\"1;6;3\"", "Response=\"0;0;0\"");
            html = _Site.Get("");

            Assert.Contains("Where &lt;i&gt;shall&lt;/i&gt; we eat?<br>", html);
            // 3 of 10 votes gives a 40px bar, about 30% of the 134px that the two 67px bars of a
            // 50% answer add up to.
            Assert.Contains(">Sushi &amp; &lt;b&gt;Rolls&lt;/b&gt;<br/><img src='/_layouts/15/images/AESurveyWebpart/Bar7.jpg' style='width:40px'", html);
            // With every response at 0 the total is zero, and the part must still give 0px and 0%
            // without a List Error.
            Assert.Contains(">August<br/><img src='/_layouts/15/images/AESurveyWebpart/Bar7.jpg' style='width:0px'", html);
            Assert.Contains(">0%</td>", html);
            Assert.DoesNotContain("List Error", html);
        }

        [Fact]
        public void BarChartSettingsAndOptions()
        {
            _Site.Page("settings.aspx", "PollWidth=\"300\" PollQuestionStyle=\"color:red\" PollAnswersStyle=\"font-size:9pt\" SuppressNbrVotes=\"true\" Options=\"precision=2|barwidth=50|barheight=8|showtitle=1|css=.AEQPbar{color:blue}\"");
            string html = _Site.Get("settings.aspx");

            Assert.Contains("<style>.AEQPbar{color:blue}</style>", html);
            Assert.Contains("<b>Lunch</b><br/><span style='color:red'>Where shall we eat?</span>", html);
            Assert.Contains("<div class=AEQPdiv style='width:300px'>", html);
            Assert.Contains("style='width:75px' height='8'", html);
            Assert.Contains("style='color:#008000;font-size:9pt'>50%</td>", html);
            Assert.DoesNotContain("Total Votes", html);

            // A list field named AnswersExtra makes the part read that column; the answer text
            // after the pipe is taken as an image URL.
            EditContent("Fields=\"Question,", "Fields=\"AnswersExtra,Question,");
            EditContent("Answers=\"Pizza;Sushi;Salad\" Response=\"5;3;2\"", "Answers=\"Pizza|pizza.png;Sushi;Salad\" AnswersExtra=\"Cheese;Fish;Green\" Response=\"1;1;1\"");
            _Site.Page("options.aspx", "Options=\"precision=0|suppressdetails=1|totalvotes=Votes|imagewidth=90\"");
            html = _Site.Get("options.aspx");

            Assert.Contains("<img style='max-width:90px;' src='pizza.png' /><span style='max-width:90px;'><br/>Pizza</span>Cheese<br/>", html);
            Assert.Contains(">SushiFish<br/>", html);
            Assert.Contains("<img src='/_layouts/15/images/AESurveyWebpart/Bar7.jpg' style='width:62px'", html);
            // Three answers with one vote each would show 33.3%; precision=0 and suppressdetails=1
            // keep both the percentage and the result cells out.
            Assert.DoesNotContain("33.3%", html);
            Assert.DoesNotContain("class=AEQPresult", html);
            Assert.Contains("<span class=AEQPtotal>Votes: 3</span>", html);
        }

        [Fact]
        public void AnswersAreSortedByVotes()
        {
            _Site.Page("up.aspx", "Options=\"sort=1|poll=1\"");
            _Site.Page("down.aspx", "Options=\"sort=2|poll=1\"");
            string up = _Site.Get("up.aspx");
            string down = _Site.Get("down.aspx");

            // With 5, 3 and 2 votes for Pizza, Sushi and Salad, sort=1 orders them ascending and
            // sort=2 descending.
            Assert.True(up.IndexOf(">Salad<") < up.IndexOf(">Sushi<") && up.IndexOf(">Sushi<") < up.IndexOf(">Pizza<"));
            Assert.True(down.IndexOf(">Pizza<") < down.IndexOf(">Sushi<") && down.IndexOf(">Sushi<") < down.IndexOf(">Salad<"));
        }

        [Fact]
        public void PieChartImageCarriesTheData()
        {
            _Site.Page("pie.aspx", "PieChart=\"true\" Options=\"ssl=0|pielabels=%|piecolors=FF0000,00FF00,0000FF|piebackground=transparent\"");
            string html = _Site.Get("pie.aspx");

            // The example's party poll has 1, 6 and 3 votes, so the labels are 10%, 60% and 30% of
            // 10, and chds runs from 0 to the largest count, 6.
            Assert.Contains("<img src='http://chart.googleapis.com/chart?chs=200x154&cht=p&chts=000000,12&chd=t:1,6,3&chl=10%|60%|30%&chds=0,6&chco=FF0000,00FF00,0000FF&chf=bg,s,00000000&chdlp=bv&chdl=June (1)|July (6)|August (3)'", html);
            Assert.Contains("chd=t:5,3,2&chl=50%|30%|20%&", html);
            Assert.DoesNotContain("AEQPbar", html);
        }

        [Fact]
        public void NewestPollsFirstUpToTheirNumber()
        {
            _Site.Page("active.aspx", "NbrOfPastPolls=\"2\" IncludeActivePolls=\"true\"");
            string html = _Site.Get("active.aspx");

            // Only two polls are shown, newest first, so the active poll comes before the party
            // poll and the lunch poll is dropped; the default page leaves active polls out.
            Assert.True(html.IndexOf("Which day off do you prefer?") > 0 && html.IndexOf("Which day off do you prefer?") < html.IndexOf("When is the summer party?"));
            Assert.DoesNotContain("Where shall we eat?", html);
            Assert.DoesNotContain("Which day off do you prefer?", _Site.Get(""));
        }

        [Fact]
        public void PollOptionAndPollsWithoutResponses()
        {
            _Site.Page("poll2.aspx", "Options=\"poll=2\"");
            _Site.Page("poll3.aspx", "Options=\"poll=3\"");
            string poll2 = _Site.Get("poll2.aspx");

            Assert.Contains("When is the summer party?", poll2);
            Assert.DoesNotContain("Where shall we eat?", poll2);
            // Poll 3 has no responses, so no total line is written for it.
            Assert.DoesNotContain("AEQPtotal", _Site.Get("poll3.aspx"));
            Assert.DoesNotContain("Do you need a parking space?", _Site.Get(""));
        }

        [Fact]
        public void QuestionAndAnswersInTheWebsLanguage()
        {
            EditContent("Locale=\"en-US\"", "Locale=\"de-DE\"");
            // The translated fields count only when the list's Fields names them, and the other
            // polls without translations still show their plain Question.
            EditContent("Fields=\"Question,", "Fields=\"Question_de-DE,Answers_de-DE,Question,");
            EditContent("Question=\"Where shall we eat?\"", "Question=\"Where shall we eat?\" Question_de-DE=\"Wo essen wir?\" Answers_de-DE=\"Pizza;Sushi;Salat\"");
            string html = _Site.Get("");

            Assert.Contains("Wo essen wir?", html);
            Assert.Contains(">Salat<br/>", html);
            Assert.DoesNotContain("Where shall we eat?", html);
            Assert.Contains("When is the summer party?", html);
        }

        [Fact]
        public void ResetLogDeletesThatPollsEntries()
        {
            _Site.Page("log.aspx", "Options=\"resetlog=1\"");
            string html = _Site.Get("log.aspx");

            // The lunch poll has two log entries out of three in QuickPollsLog, which the reset
            // link for poll 1 reports.
            Assert.Contains("<b>Lunch</b>&nbsp;|&nbsp;(1)", html);
            Assert.Contains("Logs=2&nbsp;..<a ONCLICK=\"javascript:__doPostBack('__AEResetLog', '1');", html);
            Assert.Contains("QuickPollsLog Items: 3", html);
            Assert.Contains("function (eventTarget, eventArgument)", html);

            Dictionary<string, string> form = new Dictionary<string, string>();
            form["__EVENTTARGET"] = "__AEResetLog";
            form["__EVENTARGUMENT"] = "1";
            // The default page has no resetlog option, so the same postback there only renders the
            // polls.
            Assert.Contains("Total Votes: 10", _Site.Post("", form));
            // On log.aspx the postback deletes poll 1's log items through the stub's batch, which
            // saves the content file, leaving the one entry of poll 2.
            html = _Site.Post("log.aspx", form);

            Assert.Contains("Logs=0", html);
            Assert.Contains("Logs=1&nbsp;..<a ONCLICK=\"javascript:__doPostBack('__AEResetLog', '2');", html);
            Assert.Contains("QuickPollsLog Items: 1", html);
            Assert.DoesNotContain("PollID=\"1\"", _Site.Read(Content));
            Assert.Contains("PollID=\"2\"", _Site.Read(Content));
        }

        [Fact]
        public void TraceListsTheSteps()
        {
            _Site.Page("trace.aspx", "Options=\"trace=1\"");
            string html = _Site.Get("trace.aspx");

            Assert.Contains("<li><b>CreateChildControls</b><li>Option trace=1<li><b>PRERENDER</b><li><b>RENDER</b>", html);
            Assert.Contains("<li>SP Version=16<li>Locale=en-US<li>Poll ID=4|False", html);
        }

        [Fact]
        public void DisabledPartRendersNothing()
        {
            _Site.Page("disabled.aspx", "", "Survey Archive/disabled");

            // Both the AEdisabled query value and a title ending in /disabled leave only the
            // zone's heading before the closing div.
            Assert.Contains("Survey Archive</h2></div>", _Site.Get("?AEdisabled=1"));
            Assert.Contains("Survey Archive/disabled</h2></div>", _Site.Get("disabled.aspx"));
        }

        [Fact]
        public void ListIsReadWhereItsNameAndSettingsSay()
        {
            // Nests a /team web with its own QuickPolls list inside the root web, and adds a
            // second site at /other before the farm closes.
            EditContent("<List ID=\"7b8c", "<Web ID=\"2c3d4e5f-6a7b-4c8d-9e0f-1a2b3c4d5e6f\" Url=\"/team\" Locale=\"en-US\"><List ID=\"3d4e5f6a-7b8c-4d9e-8f0a-1b2c3d4e5f6a\" Title=\"QuickPolls\" Fields=\"Question,Answers,Response\"><Item ID=\"1\" Question=\"Team question?\" Answers=\"Yes;No\" Response=\"1;1\" Created=\"2026-02-01\" /></List></Web><List ID=\"7b8c");
            EditContent("</Farm>", "<Site Url=\"/other\"><Web ID=\"4e5f6a7b-8c9d-4e0f-9a1b-2c3d4e5f6a7b\" Url=\"/other\" Locale=\"en-US\"><List ID=\"5f6a7b8c-9d0e-4f1a-8b2c-3d4e5f6a7b8c\" Title=\"QuickPolls\" Fields=\"Question,Answers,Response\"><Item ID=\"1\" Question=\"Other site question?\" Answers=\"Yes;No\" Response=\"1;1\" Created=\"2026-03-01\" /></List></Web></Site></Farm>");
            _Site.Page("team/root.aspx", "");
            _Site.Page("team/scoped.aspx", "ListName=\"QuickPolls/scope=site\"");

            // Without a ListName the page under /team shows the root web's poll, and with ListName
            // QuickPolls/scope=site it shows the /team web's list.
            Assert.Contains("Where shall we eat?", _Site.Get("team/root.aspx"));
            Assert.Contains("Team question?", _Site.Get("team/scoped.aspx"));

            // Pointing AEQP_RootURL at the /other site makes the same page read that site's list
            // instead.
            _Site.Config("<add key=\"AEQP_RootURL\" value=\"http://localhost/other\" />");
            Assert.Contains("Other site question?", _Site.Get("team/root.aspx"));
        }

        [Fact]
        public void MissingListShowsListError()
        {
            _Site.Page("missing.aspx", "ListName=\"NoSuchList\"");
            string html = _Site.Get("missing.aspx");

            // The message is the stub's ArgumentException text, and the page still renders to its
            // end.
            Assert.Contains("<b>QuickPolls</b> List Error:List 'NoSuchList' does not exist", html);
            Assert.Contains("</html>", html);
        }

        [Fact]
        public void BarImagesAndDefaultsFromWebConfig()
        {
            _Site.Config("<add key=\"AEQP_ResultBar\" value=\"/bars/red.png\" /><add key=\"AEQP_ResultBarPad\" value=\"/bars/grey.png\" /><add key=\"AEQP_ResultBarHeight\" value=\"9\" /><add key=\"AEQP_PieChartColors\" value=\"123456\" /><add key=\"AEQP_Piechart\" value=\"&amp;chtt=Votes\" />");
            _Site.Page("pie.aspx", "PieChart=\"true\"");

            // The web.config keys replace both bar images and their height, and add the given text
            // to the end of the chart URL.
            Assert.Contains("<img src='/bars/red.png' style='width:67px' height='9' border='0' vspace=1><img src='/bars/grey.png' style='width:67px' height='9'", _Site.Get(""));
            Assert.Contains("&chco=123456&chdlp=bv&chdl=Pizza (5)|Sushi (3)|Salad (2)&chtt=Votes'", _Site.Get("pie.aspx"));
        }

        [Fact]
        public void BuiltInBarImagesAnswerForEachVersion()
        {
            foreach (string version in new string[] { "14", "16" })
            {
                _Site.Write(Content, _Site.Example(Content).Replace("BuildVersion=\"16.0.0.0\"", "BuildVersion=\"" + version + ".0.0.0\""));
                string html = _Site.Get("");
                int start = html.IndexOf("<img src='") + 10;
                // The src attribute is HTML-encoded, so it is decoded before being requested as a
                // URL.
                string bar = System.Net.WebUtility.HtmlDecode(html.Substring(start, html.IndexOf("'", start) - start));

                Assert.Contains(version == "14" ? "/WebResource.axd?" : "/_layouts/15/images/AESurveyWebpart/Bar7.jpg", bar);
                // TrimStart makes the path relative to the client's base address; version 14
                // serves the bar from WebResource.axd, version 16 from the layouts folder, both as
                // JPEG.
                Assert.Equal("image/jpeg", _Site.Response(bar.TrimStart('/')).Content.Headers.ContentType.MediaType);
            }
        }

        [Fact]
        public void ToolPaneShowsTheAboutBox()
        {
            // ToolPaneView=2 makes the stub zone render the part's editor parts, and only there
            // does the about box appear.
            Assert.Contains("Northwind Survey Archive Web Part<br>&copy; 2022", _Site.Get("?ToolPaneView=2"));
            Assert.DoesNotContain("Northwind", _Site.Get(""));
        }
    }
}
