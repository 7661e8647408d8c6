/*
 * Renders a SharePoint web part that shows past and, optionally, active quick-poll results from a
 * list, as HTML bars or as a Google Chart pie image. CreateChildControls reads the disabled flag
 * and the trace and resetlog options. OnPreRender resolves the site and web that hold the list
 * and, on a reset postback, deletes log entries in a batch. RenderContents reads the remaining
 * options, builds all output into one HTML string and writes it. OnUnload disposes any site or web
 * that OnPreRender opened itself. The shared fields carry flags, the opened objects, the resolved
 * list name and the accumulated HTML between these stages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebPartPages;
using System.Text;
using System.Configuration;

namespace ValsaTo
{
    /// <summary>
    /// Each public property is Personalizable and WebBrowsable and simply stores its value in the
    /// matching protected field.
    /// </summary>
    public class AESurveyArchive : System.Web.UI.WebControls.WebParts.WebPart
    {
        /// <summary>
        /// May end in "/scope=site"; OnPreRender strips that suffix and uses it to choose the web,
        /// so the remaining text is the list title.
        /// </summary>
        protected string _ListName = "QuickPolls";
        /// <summary>
        /// Upper bound on rendered polls; the render loop stops once this many polls have been
        /// drawn, or after the first eligible item when it is zero.
        /// </summary>
        protected int _NbrOfPastPolls = 4;
        protected string _PollQuestionStyle = "";
        protected string _PollAnswersStyle = "";
        /// <summary>
        /// Pixel width of the bar area or pie image; bar lengths and the pie height are both
        /// derived from it.
        /// </summary>
        protected int _PollWidth = 200;
        /// <summary>
        /// Pipe-separated name=value pairs, for example "trace=1|sort=2|precision=0"; parsed in
        /// both CreateChildControls and RenderContents.
        /// </summary>
        protected string _Options = "";

        protected bool _PieChart;
        protected bool _SuppressNbrVotes;
        protected bool _IncludeActivePolls;

        /// <summary>
        /// Trace log as HTML list items, written below the output only when trace is on.
        /// </summary>
        private string dmp = "";
        /// <summary>
        /// The poll HTML, built up in RenderContents and written in one call at its end.
        /// </summary>
        private string lit = "";

        /// <summary>
        /// Set in CreateChildControls; when true, OnPreRender and RenderContents return at once and
        /// nothing is opened or rendered.
        /// </summary>
        private bool disabled = false;
        private bool trace = false;
        /// <summary>
        /// Web that holds the polls list; OnUnload decides from siteScope and mySite whether this
        /// instance must dispose it.
        /// </summary>
        private SPWeb myWeb;
        /// <summary>
        /// Only assigned when resetlog is on; both the reset postback and the admin view in
        /// RenderContents read it.
        /// </summary>
        private SPList logList;
        private SPSite mySite;
        /// <summary>
        /// True when ListName carried "/scope=site", meaning myWeb was opened from the current
        /// web's ID rather than taken as the root web.
        /// </summary>
        private bool siteScope;

        private String quickPollListName = "";
        /// <summary>
        /// Switches rendering to an admin view with poll IDs, log counts and Reset Log links, and
        /// enables log deletion on postback.
        /// </summary>
        private bool resetLog = false;

        [WebDescription("Enter the name of the Quick Polls list"), Personalizable, WebBrowsable(true), WebDisplayName("Quick Polls List Name")]
        public string ListName
        {
            get { return _ListName;  }

            set  { _ListName = value;  }
        }

        [WebDisplayName("Show Results as Pie Chart"), WebDescription("Toggle between Google Pie Chart and Bar Chart"), WebBrowsable(true), Personalizable]
        public bool PieChart
        {
            get { return _PieChart; }

            set { _PieChart = value; }
        }

        [WebDisplayName("Hide number of votes"), WebDescription("hide the number of submitted votes (display percentage only)"), Personalizable, WebBrowsable(true)]
        public bool SuppressNbrVotes
        {
            get { return _SuppressNbrVotes; }

            set { _SuppressNbrVotes = value; }
        }

        [WebDisplayName("Include active Surveys"), WebDescription("also show the currently active surveys"), Personalizable, WebBrowsable(true)]
        public bool IncludeActivePolls
        {
            get { return _IncludeActivePolls; }

            set { _IncludeActivePolls = value; }
        }

        [WebDisplayName("Nbr. of past Polls to show"), WebDescription("enter the number of past poll results to show"), Personalizable, WebBrowsable(true)]
        public int NbrOfPastPolls
        {
            get { return _NbrOfPastPolls; }

            set { _NbrOfPastPolls = value; }
        }

        [WebDisplayName("Question CSS Style"), WebDescription("Enter the optional custom CSS style(s) to format the poll question"), Personalizable, WebBrowsable(true)]
        public String PollQuestionStyle
        {
            get { return _PollQuestionStyle; }

            set { _PollQuestionStyle = value; }
        }

        [WebDisplayName("Answers CSS Style"), WebDescription("Enter the optional custom CSS style(s) to format the poll answers"), Personalizable, WebBrowsable(true)]
        public String PollAnswersStyle
        {
            get { return _PollAnswersStyle; }

            set { _PollAnswersStyle = value; }
        }

        [WebDisplayName("Poll Width"), WebDescription("Poll width in pixels"), Personalizable, WebBrowsable(true)]
        public int PollWidth
        {
            get { return _PollWidth; }

            set { _PollWidth = value; }
        }

        [WebDisplayName("Options"), WebDescription("Enter any additional optional web part options as needed"), Personalizable, WebBrowsable(true)]
        public String Options
        {
            get { return _Options; }

            set { _Options = value; }
        }

        public override EditorPartCollection CreateEditorParts()
        {
            // Add the tool part to the web part's collection of tool parts.         

            ArrayList editorArray = new ArrayList();

            // Only one editor part is supplied; its ID is built from this web part's ID so that
            // each instance on a page gets a distinct editor ID.
            MyEditor editor = new MyEditor();
            editor.ID = this.ID + "_editorPart";

            editorArray.Add(editor);

            return new EditorPartCollection(editorArray);
        }

        protected override void CreateChildControls()
        {
            // Example: a page URL with "?AEdisabled=1", or a title such as "Polls/disabled", turns
            // every later stage into a no-op.
            disabled = (Page.Request.QueryString["AEdisabled"] == "1") || this.Title.EndsWith("/disabled");
            if (disabled)
                return;

            // Not guarded by trace, but dmp is only written out when trace is on.
            dmp += "<li><b>CreateChildControls</b>";

            //decode the options
            string[] optionSplit = _Options.Split('|');
            string option, val;
            int spos;

            // Only trace and resetlog matter here, because ASP.NET ensures child controls before
            // OnPreRender runs and that method needs both flags; the other options are parsed
            // later in RenderContents.
            foreach (string o in optionSplit)
            {
                option = o;
                val = "";

                // Splitting only when spos > 0 means "trace=1" becomes option "trace" and value
                // "1", while "trace" alone or "=1" keeps the whole text as the option with an
                // empty value.
                spos = option.IndexOf("=");
                if (spos > 0)
                {
                    val = option.Substring(spos + 1);
                    option = option.Substring(0, spos);
                }
                // Unknown option names fall to default and are ignored, so RenderContents can use
                // the same string for its own options.
                switch (option.ToLower())
                {
                    case "trace":
                        trace = (val == "1");
                        break;
                    case "resetlog":
                        resetLog = (val == "1");
                        break;
                    default:
                        break;
               }
               if (trace)
                   dmp +="<li>Option " + option + "=" + val;
            }//foreach
        }

        override protected void OnPreRender(EventArgs e)
        {
            if (disabled)
                return;

            if (trace)
                dmp += "<li><b>PRERENDER</b>";

            // Example: "QuickPolls/scope=site" yields list name "QuickPolls" with siteScope true;
            // "QuickPolls" stays as is and siteScope stays false.
            siteScope = false;
            quickPollListName = _ListName;
            if (quickPollListName.EndsWith("/scope=site"))
            {
                siteScope = true;
                quickPollListName = quickPollListName.Replace("/scope=site", "");
            }

            // An AEQP_RootURL app setting overrides the current context and opens a new SPSite at
            // that URL, whose web OnUnload disposes.
            String rootUrl = ConfigurationSettings.AppSettings["AEQP_RootURL"];
            mySite = null;
            if (!String.IsNullOrEmpty(rootUrl))
            {
                if (trace)
                    dmp = dmp + "<li>Root URL=" + rootUrl;
                mySite = new SPSite(rootUrl);
                myWeb = mySite.OpenWeb();
            }
            else
            {
                mySite = SPContext.Current.Site;
                // With site scope the current web is opened again by its ID, giving a new SPWeb
                // this part owns; otherwise the context site's root web is used and is not
                // disposed.
                if (siteScope)
                    myWeb = mySite.OpenWeb(SPContext.Current.Web.ID);
                else
                    myWeb = mySite.RootWeb;
            }
            // Throws if the site has no "QuickPollsLog" list; at this stage nothing catches that.
            if (resetLog)
                logList = myWeb.Lists["QuickPollsLog"];

            // The Reset Log link in RenderContents posts back with target "__AEResetLog" and the
            // poll ID as argument, and this block handles that postback before rendering, so the
            // counts shown afterwards already reflect the deletion.
            if (Page.IsPostBack)
            {
                String eventTarget = HttpContext.Current.Request["__EVENTTARGET"];
                dmp = dmp + "<li>EventTar=" + eventTarget;
                if (!String.IsNullOrEmpty(HttpContext.Current.Request["__EVENTARGUMENT"]))
                {
                    // Deletion needs resetlog to be on for this request as well; a matching
                    // postback without it is ignored.
                    if (eventTarget == "__AEResetLog" && resetLog)
                    {
                        String eventArgument = HttpContext.Current.Request["__EVENTARGUMENT"];
                        dmp = dmp + "<li>EventArg=" + eventArgument;

                        //delete all entries with a matching ID
                        SPQuery q = new SPQuery();
                        // The argument is XML-escaped before going into the CAML query, so the
                        // posted text cannot alter the query structure.
                        q.Query = "<Where><Eq><FieldRef Name='PollID' /><Value Type='Number'>" + System.Security.SecurityElement.Escape(eventArgument) + "</Value></Eq></Where>";
                        SPListItemCollection logItems = logList.GetItems(q);
                        int nbrItems = logItems.Count;
                        // The doubled braces survive this first Format, so the list ID is filled
                        // in now and {0} and {1} remain as placeholders for each item's ID and
                        // file ref. Example: for item 7 the second Format writes ID 7 and an empty
                        // owsfileref.
                        string batchCmd = string.Format("<Method><SetList Scope=\"Request\">{0}</SetList><SetVar Name=\"ID\">{{0}}</SetVar><SetVar Name=\"Cmd\">Delete</SetVar><SetVar Name=\"owsfileref\">{{1}}</SetVar></Method>", logList.ID);
                        StringBuilder sbDelete = new StringBuilder();
                        sbDelete.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Batch>");
                        // One Delete method per matching log item; with no matches the batch is
                        // empty and deletes nothing.
                        for (int i = 0; i < nbrItems; i++)
                            sbDelete.Append(string.Format(batchCmd, logItems[i].ID.ToString(), ""));
                        sbDelete.Append("</Batch>");
                        if (trace)
                            dmp += "<li>" + sbDelete;

                        try
                        {
                            // Any failure of the batch is caught and only shown through the trace
                            // output, so the page still renders.
                            myWeb.ProcessBatchData(sbDelete.ToString());
                            logList.Update();
                        }
                        catch (Exception xObj)
                        {
                            dmp = dmp + "<li>Batch Delete Error:" + xObj.Message + "<br>" + xObj.StackTrace;
                        }
                    }//idTest
                }//arg
            }//postback           
        }

        override protected void OnUnload(EventArgs e)
        {
            //the context's site and its root web belong to SharePoint; what OnPreRender opened is released here
            if (myWeb != null && (siteScope || mySite != SPContext.Current.Site))
                myWeb.Dispose();
            // A site from SPContext belongs to SharePoint and is left open; only a site opened
            // from AEQP_RootURL is disposed.
            if (mySite != null && mySite != SPContext.Current.Site)
                mySite.Dispose();
            // Runs even when the part was disabled; then both fields are still null and nothing is
            // disposed.
            base.OnUnload(e);
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            if (disabled)
                return;
            if (trace)
                dmp += "<li><b>RENDER</b>";

            // 0 keeps list order, 1 sorts by vote count ascending, 2 sorts descending.
            int _sortOrder = 0;
            // Comma-separated hex colours for the pie slices, taken from an app setting or this
            // default; the piecolors option can override either.
            string _PieChartColors = ConfigurationSettings.AppSettings["AEQP_PieChartColors"];
            if (String.IsNullOrEmpty(_PieChartColors))
                _PieChartColors = "80C65A,224499,FF0000";
            // "%v" shows percentage plus count in brackets, text with only "%" shows the
            // percentage, text with only "v" shows the count.
            string _PieChartLabels = "%v";
            bool _SuppressVotePercent = false;
            // Empty unless assigned, in which case bars are drawn with images rather than coloured
            // table cells.
            string _ResultBarBackground = "";
            string _ResultBarBackgroundPad = "#b0b0b0";
            string _ResultBarHeight = ConfigurationSettings.AppSettings["AEQP_ResultBarHeight"];
            if (String.IsNullOrEmpty(_ResultBarHeight))
                _ResultBarHeight = "5";
            string _CSSfile = "";
            bool _ShowTitle = false;
            // 0 or less renders all eligible polls; a positive value renders only the item with
            // that ID.
            int _Poll = 0;
            int _Precision = 1;
            // 0 keeps the default bar width share of 67, or 94 when percentages are hidden.
            int _BarWidth = 0;
            // The ssl option set to "0" switches the pie chart URL to http; any other value keeps
            // https.
            String http = "https";
            String imageWidth = "64";
            String _PieChartBackground = "";

            String TotalVotes = "Total Votes";

            //set parameters
            //############################
            foreach (string o in _Options.Split('|'))
            {
                // Same splitting rule as CreateChildControls; trace and resetlog are parsed again
                // so both loops agree.
                string option = o;
                string val = "";

                int spos = option.IndexOf("=");
                if (spos > 0)
                {
                    val = option.Substring(spos + 1);
                    option = option.Substring(0, spos);
                }
                switch (option.ToLower())
                {
                    case "trace":
                        trace = (val == "1");
                        break;
                    case "piecolors":
                        _PieChartColors = val;
                        break;
                    case "pielabels":
                        _PieChartLabels = val;
                        break;
                    case "barheight":
                        _ResultBarHeight = val;
                        break;
                    case "suppressdetails":
                        _SuppressVotePercent = (val == "1");
                        break;
                    case "sort":
                        // int.Parse throws on a non-numeric value; this loop runs before the try
                        // block below, so such an exception is not caught by this method.
                        _sortOrder = int.Parse(val);
                        break;
                    case "showtitle":
                        _ShowTitle = (val == "1");
                        break;
                    case "poll":
                        _Poll = int.Parse(val);
                        break;
                    case "precision":
                        _Precision = int.Parse(val);
                        break;
                    case "barwidth":
                        _BarWidth = int.Parse(val);
                        break;
                    case "imagewidth":
                        imageWidth = val;
                        break;
                    case "ssl":
                        if (val == "0")
                            http = "http";
                        break;
                    case "piebackground":
                        _PieChartBackground = val;
                        // "transparent" becomes eight zeros, a colour with a zero alpha byte for
                        // the chart background fill.
                        if (_PieChartBackground == "transparent")
                            _PieChartBackground = "00000000"; //with ALPHA support
                        break;
                    case "resetlog":
                        resetLog = (val == "1");
                        break;
                    case "totalvotes":
                        TotalVotes = val;
                        break;
                    case "css":
                        _CSSfile = val;
                        break;
                }
                if (trace)
                    dmp +="<li>Option " + option + "=" + val;
            }//foreach
            //############################

            int spVersion = SPFarm.Local.BuildVersion.Major;
            // Major version 15 or above selects images under /_layouts/15; older versions use
            // resources embedded in this assembly.
            if (trace)
                dmp += "<li>SP Version=" + spVersion;

            try
            {
                // Any exception from here on, including a missing list, is caught at the end and
                // shown inline after whatever HTML was already built.
                SPList qp = myWeb.Lists[quickPollListName];

                //order the polls by the ID (by default items come back ordered by id with the last first).
                SPQuery query = new SPQuery();
                // Newest items come first, so "past polls" means the most recent ones and the
                // count limit drops older polls.
                query.Query = "<OrderBy><FieldRef Name='ID' Ascending='FALSE'></FieldRef></OrderBy>";
                int nbrPolls = 0;

                // Each optional column is checked before reading, so lists without StartDate,
                // Expires, Response, Question, Answers or AnswersExtra still render.
                bool hasStartDate = qp.Fields.ContainsField("StartDate");

                // The web locale string, for example "en-US", selects optional columns such as
                // "Question_en-US" and "Answers_en-US" that override the default text.
                var cultureCode = SPContext.Current.Web.Locale.ToString();
                if (trace)
                    dmp = dmp + "<li>Locale=" + cultureCode;

                SPListItemCollection items = qp.GetItems(query);
                foreach (SPListItem item in items)
                {
                    string ynResponse = "";
                    // MinValue marks a missing Expires value, which the date check below treats as
                    // already expired.
                    DateTime ynExpires = DateTime.MinValue;

                    if (qp.Fields.ContainsField("Expires") && item["Expires"] != null)
                        ynExpires = (DateTime)Convert.ChangeType(item["Expires"], typeof(DateTime));
                    if (qp.Fields.ContainsField("Response") && item["Response"] != null)
                        ynResponse = item["Response"].ToString();

                    //decode poll, if not zero
                    var isMatch = (item.ID == _Poll);
                    // A poll is drawn only when all polls are wanted or its ID matches, when it
                    // has expired or active polls are included, and when its Response text is not
                    // empty.
                    if (trace)
                        dmp +="<li>Poll ID=" + item.ID + "|" + isMatch;
                    if ((_Poll <= 0) || isMatch)
                    {
                        // With no Expires value, MinValue is always earlier than now, so such
                        // polls count as past polls.
                        if (ynExpires < DateTime.Now || _IncludeActivePolls)
                        {
                            //MAIN LOOP
                            if (!String.IsNullOrEmpty(ynResponse))
                            {
                                // From here on one rendered poll is built; nbrPolls rises only
                                // inside this block, so items without responses do not count
                                // towards the limit.
                                string ynQuestion = "";
                                if (qp.Fields.ContainsField("Question") && item["Question"] != null)
                                    ynQuestion = item["Question"].ToString();

                                // Grab the value of the Question column for the user's language
                                if (qp.Fields.ContainsField("Question_" + cultureCode) && (item["Question_" + cultureCode] != null))
                                   ynQuestion = item["Question_" + cultureCode].ToString();

                                string ynAnswers = "";
                                if (qp.Fields.ContainsField("Answers") && item["Answers"] != null)
                                    ynAnswers = item["Answers"].ToString();

                                // Grab the value of the Answers column for the user's language
                                if (qp.Fields.ContainsField("Answers_" + cultureCode) && (item["Answers_" + cultureCode] != null))
                                   ynAnswers = item["Answers_" + cultureCode].ToString();


                                string ynAnswersExtra = "";
                                if (qp.Fields.ContainsField("AnswersExtra") && item["AnswersExtra"] != null)
                                    ynAnswersExtra = item["AnswersExtra"].ToString();

                                //assemble animated div
                                if (nbrPolls > 0)
                                    lit += "<br /><br />";
                                // Polls after the first are separated by two line breaks; each
                                // starts with a grey header table.
                                lit += "<table width=100% cellpadding=0 cellspacing=0 bgcolor=#efefef>" +
                                    "<tr bgcolor=#c7c7c7 height=5><td></td></tr>" +
                                    "<tr><td style='padding:2px'>";
                                if (_ShowTitle)
                                    lit += "<b>" + HttpUtility.HtmlEncode(item.Title) + "</b><br/>";

                                DateTime ynDate;
                                // The date shown is StartDate when that column exists and has a
                                // value, otherwise the item's Created date, parsed from its string
                                // form.
                                if (hasStartDate && item["StartDate"] != null)
                                    ynDate = DateTime.Parse(item["StartDate"].ToString());
                                else
                                    ynDate = DateTime.Parse(item["Created"].ToString());

                                // The normal view shows the styled question and date; the resetlog
                                // view shows title, ID, creation date and expiry date instead.
                                if (!resetLog)
                                {
                                    if (!String.IsNullOrEmpty(_PollQuestionStyle))
                                        lit += "<span style='" + _PollQuestionStyle + "'>";
                                    lit += HttpUtility.HtmlEncode(ynQuestion);
                                    if (!String.IsNullOrEmpty(_PollQuestionStyle))
                                        lit += "</span>";
                                    lit += "<br><span style='color:green'>" + ynDate.ToShortDateString() + "</span>";
                                }
                                else
                                {
                                    lit += "<b>" + HttpUtility.HtmlEncode(item.Title) + "</b>";
                                    lit += "&nbsp;|&nbsp;(" + item.ID + ")";
                                    lit += "&nbsp;|&nbsp;<span style='color:green'>Created: " + ynDate.ToShortDateString() + "</span>";
                                    if (ynExpires != DateTime.MinValue)
                                        lit += "&nbsp;|&nbsp;<span style='color:red'>Expired: " + ynExpires.ToShortDateString() + "</span>";
                                }

                                // Answers may be separated by semicolons or newlines, while
                                // Response holds only semicolon-separated counts by answer
                                // position.
                                char[] separator = { ';', '\n' };

                                string[] text = ynAnswers.Split(separator);
                                string[] textExtra = ynAnswersExtra.Split(separator);
                                string[] responses = ynResponse.Split(';');
                                int votes = 0;
                                ArrayList arr = new ArrayList();

                                //build the array
                                for (int i = 0; i <= text.Length - 1; i++)
                                {
                                    // Empty answers are skipped but their positions still pick the
                                    // matching count. Example: Answers "Yes;No;;Maybe" with
                                    // Response "5;2;0;1" gives "00005:Yes", "00002:No" and
                                    // "00001:Maybe".
                                    if (text[i] != string.Empty)
                                    {
                                        string line = "0";
                                        // Answers beyond the number of recorded responses get 0
                                        // votes.
                                        if (i < responses.Length)
                                            line = responses[i];
                                        // Padding counts to five digits lets the plain string sort
                                        // below order by vote count; "00003:No" sorts before
                                        // "00012:Yes".
                                        line = string.Format("{0:00000}", int.Parse(line));
                                        line = line + ":" + text[i];
                                        // Extra text is attached after a "¬" marker, which the bar
                                        // rendering splits off again as a second text part.
                                        if (!String.IsNullOrEmpty(ynAnswersExtra))
                                            line = line + "¬" + textExtra[i];
                                        if (trace)
                                            dmp += "<hr>" + HttpUtility.HtmlEncode(line);
                                        arr.Add(line);
                                    }
                                }

                                //keep the answers that are in arr, so that text[i] and arr[i] line up
                                text = Array.FindAll(text, t => t != string.Empty);

                                //sort the array
                                if (_sortOrder > 0)
                                    arr.Sort();
                                // Descending order is ascending order reversed, so sort=2 puts the
                                // highest count first.
                                if (_sortOrder == 2)
                                    arr.Reverse();

                                //sum results
                                if (trace)
                                    dmp += "<li>Sum results";
                                // Totals all vote counts; since the filtered answer list and arr
                                // have the same length, every entry is summed once.
                                for (int i = 0; i <= text.Length - 1; i++)
                                {
                                    if (text[i] != string.Empty)
                                    {
                                        string rawLine = arr[i].ToString();
                                        int pos = rawLine.IndexOf(":");
                                        int votesforgroup = int.Parse(rawLine.Substring(0, pos));
                                        votes += votesforgroup;
                                    }
                                }

                                // This total is placed in the header table; the total after the
                                // chart is controlled by the same flag.
                                if (!_SuppressNbrVotes)
                                    lit = lit + "<br><span class=AEQPtotal>" + TotalVotes + ": " + votes + "</span>";
                                lit += "</td></tr></table>"; // animated div done

                                // The resetlog view shows no chart at all, only the header, totals
                                // and log details.
                                if (!resetLog)
                                {
                                    // The image is PollWidth wide and 18 pixels taller per
                                    // response plus half the width, for example 200x154 for three
                                    // responses at width 200.
                                    if (_PieChart)
                                    {
                                        //build the chart
                                        string chd = "?chs=" + _PollWidth + "x" + (responses.Length * 18 + _PollWidth / 2) + "&cht=p&chts=000000,12&chd=t:";
                                        string labels = "";

                                        // The largest count sets the upper end of the chds data
                                        // scaling, so all slice values fit the range 0 to maxVal.
                                        var maxVal = 0;
                                        for (int i = 0; i <= text.Length - 1; i++)
                                        {
                                            if (text[i] != string.Empty)
                                            {
                                                // Values and labels are joined with commas and
                                                // pipes, and because empty answers were removed, i >
                                                // 0 is exactly "not the first entry".
                                                if (i > 0)
                                                {
                                                    chd = chd + ",";
                                                    labels = labels + "|";
                                                }
                                                string rawLine = arr[i].ToString();
                                                int pos = rawLine.IndexOf(":");
                                                int val = int.Parse(rawLine.Substring(0, pos));
                                                if (val > maxVal)
                                                    maxVal = val;
                                                chd = chd + val;
                                                // Zero total votes gives 0 percent rather than a
                                                // division by zero. Example: 4 of 10 votes is 40,
                                                // shown as "40% (4)" with the default labels.
                                                var pct = votes > 0 ? val * 100.0f / votes : 0;
                                                if (trace)
                                                    dmp +="<br>Percent=" + pct;
                                                if (_PieChartLabels.Contains("%"))
                                                    labels = labels + (int)Math.Round(pct, 0) + "%";
                                                if (_PieChartLabels == "%v")
                                                    labels = labels + " (" + val + ")";
                                                else if (_PieChartLabels.Contains("v"))
                                                    labels = labels + val;
                                            }
                                        }

                                        // chl carries the slice labels, chco the colours and, when
                                        // set, chf the background fill; these are Google Image
                                        // Charts URL parameters.
                                        chd = chd + "&chl=" + labels + "&chds=0," + (maxVal) + "&chco=" + _PieChartColors;

                                        if (!String.IsNullOrEmpty(_PieChartBackground))
                                            chd += "&chf=bg,s," + _PieChartBackground;

                                        // The legend, listed in the chdl parameter, shows each
                                        // answer text followed by its count; chdlp sets its
                                        // position.
                                        chd = chd + "&chdlp=bv&chdl=";

                                        for (int i = 0; i <= text.Length - 1; i++)
                                        {
                                            if (text[i] != string.Empty)
                                            {
                                                if (i > 0)
                                                    chd = chd + "|";
                                                string rawLine = arr[i].ToString();
                                                int pos = rawLine.IndexOf(":");
                                                int val = int.Parse(rawLine.Substring(0, pos));
                                                string txt = rawLine.Substring(pos + 1).TrimEnd(Environment.NewLine.ToCharArray());
                                                // For an image answer containing "|", only the text
                                                // before the pipe is kept, so the legend shows a
                                                // caption instead of an image path.
                                                if (txt.ToLower().EndsWith(".gif") || txt.ToLower().EndsWith(".jpg") || txt.ToLower().EndsWith(".png"))
                                                    //handle corrupt entries by ignoring the text part
                                                    if (txt.Contains("|"))
                                                    {
                                                        var p = txt.IndexOf("|");
                                                        txt = txt.Substring(0, p);
                                                    }
                                                // Quotes and ampersands are percent-encoded so the
                                                // text neither ends the src attribute nor starts a
                                                // new query parameter.
                                                txt = txt.Replace("'", "%27"); //escape from IE8
                                                txt = txt.Replace("&", "%26"); //remove interaction with other QS parameters
                                                chd = chd + txt;
                                                chd = chd + " (" + val + ")";
                                            }
                                        }

                                        // Extra chart parameters from the AEQP_Piechart app
                                        // setting are appended unchanged to the end of the URL.
                                        string pieChartParameters = ConfigurationSettings.AppSettings["AEQP_Piechart"];
                                        lit += "<img src='" + http + "://chart.googleapis.com/chart" + chd + pieChartParameters + "' alt='Poll result chart' /><br/>";
                                    }
                                    else
                                    {
                                        // The filled bar image comes from AEQP_ResultBar,
                                        // otherwise from the layouts folder or the embedded
                                        // resource depending on the SharePoint version.
                                        string bar = ConfigurationSettings.AppSettings["AEQP_ResultBar"];
                                        if (String.IsNullOrEmpty(bar))
                                        {
                                            if (spVersion >= 15)
                                                bar = "/_layouts/15/images/AESurveyWebpart/Bar7.jpg";
                                            else
                                                bar = this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "ValsaTo.Bar7.jpg");
                                        }

                                        // The pad image fills the rest of each row after the
                                        // filled bar, chosen the same way from AEQP_ResultBarPad.
                                        string barpad = ConfigurationSettings.AppSettings["AEQP_ResultBarPad"];
                                        if (String.IsNullOrEmpty(barpad))
                                        {
                                            if (spVersion >= 15)
                                                barpad = "/_layouts/15/images/AESurveyWebpart/Bar0.gif";
                                            else
                                                barpad = this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "ValsaTo.Bar0.gif");
                                        }

                                        //div for table (could let people define width on the web part
                                        lit += "<div class=AEQPdiv style='width:" + _PollWidth + "px'>";

                                        // One table row per answer: text and bar in the first
                                        // cell, then optionally percentage and count cells.
                                        lit += "<table class=AEQPtable border=0 CELLPADDING=1 CELLSPACING=0>";

                                        for (int i = 0; i <= text.Length - 1; i++)
                                        {
                                            if (text[i] != string.Empty)
                                            {
                                                string rawLine = arr[i].ToString();
                                                //parse and remove leading zeroes
                                                int pos = rawLine.IndexOf(":");
                                                // Parsing the padded prefix back to int drops the
                                                // leading zeros, turning "00012" into 12.
                                                int val = int.Parse(rawLine.Substring(0, pos));
                                                // Integer percentage used for bar lengths,
                                                // truncated; 1 of 3 votes gives 33.
                                                int pct = votes > 0 ? val * 100 / votes : 0;
                                                // Display percentage with precision decimals,
                                                // trailing zeros removed when precision is above
                                                // zero. Example: 1 of 3 at precision 1 gives "33.3",
                                                // and 1 of 2 gives "50.0", which trims to "50".
                                                string pctString = string.Format("{0:f" + _Precision + "}", (votes > 0 ? val * 100.0f / votes : 0));
                                                //if mote precise, strip trailing 0
                                                if ((_Precision > 0) && pctString.EndsWith("0"))
                                                    pctString = pctString.TrimEnd('0').TrimEnd('.', ',');
                                                // Text after the first colon is the answer, so
                                                // colons inside the answer text survive.
                                                string txt = rawLine.Substring(pos + 1).TrimEnd(Environment.NewLine.ToCharArray());

                                                string altText = "";
                                                if (txt.Contains("¬"))
                                                {
                                                    int p2 = txt.IndexOf("¬");
                                                    altText = txt.Substring(p2 + 1);
                                                    txt = txt.Substring(0, p2);
                                                }
                                                // Both parts are HTML-encoded before they are put
                                                // into the markup.
                                                txt = HttpUtility.HtmlEncode(txt);
                                                altText = HttpUtility.HtmlEncode(altText);

                                                string style = _PollAnswersStyle;
                                                // An answer naming a .gif, .jpg or .png file is
                                                // drawn as an image limited to imageWidth pixels;
                                                // text before a "|" becomes a caption under it, and
                                                // anything from a "~" on is cut from the path.
                                                if (txt.ToLower().Contains(".gif") || txt.ToLower().Contains(".jpg") || txt.ToLower().Contains(".png"))
                                                {
                                                    string txtLine2 = "";
                                                    if (txt.Contains("|"))
                                                    {
                                                        int p2 = txt.IndexOf("|");
                                                        txtLine2 = "<br/>" + txt.Substring(0, p2);
                                                        txt = txt.Substring(p2 + 1);
                                                        //I am not sure whether this is still necessary - it was a bug workaround once
                                                        p2 = txt.IndexOf("~");
                                                        if (p2 > 0)
                                                            txt = txt.Substring(0, p2);
                                                    }
                                                    style = "max-width:" + imageWidth + "px;" + style;
                                                    txt = "<img style='" + style + "' src='" + txt + "' />";
                                                    if (!String.IsNullOrEmpty(txtLine2))
                                                        txt += "<span style='" + style + "'>" + txtLine2 + "</span>";
                                                    // The style already went onto the image and caption,
                                                    // so the cell gets no answers style for image rows.
                                                    style = "";
                                                }

                                                lit += "<tr><td class=AEQPbar width=83% VALIGN=middle style='padding-top:5px;" + style + "'>" + txt + altText + "<br/>";
                                                
                                                // bw is the bar's share of PollWidth in percent; the
                                                // percentage and count columns take the rest.
                                                int bw = 67;
                                                if (_SuppressVotePercent)
                                                    bw = 94;
                                                if (_BarWidth > 0)
                                                    bw = _BarWidth;

                                                if (!String.IsNullOrEmpty(_ResultBarBackground))
                                                {
                                                    lit += "<table cellpadding=0><tr>";
                                                    // Lengths scale by percent, width and share.
                                                    // Example: 40 percent at width 200 and share 67
                                                    // gives 40*200*67/10000 = 53 pixels filled and 80
                                                    // pixels pad.
                                                    lit += "<td style='background-color:" + _ResultBarBackground + ";width:" + pct * _PollWidth * bw / 10000 + "px' height='" + _ResultBarHeight + "'></td>";
                                                    lit += "<td style='background-color:" + _ResultBarBackgroundPad + ";width:" + (100 - pct) * _PollWidth * bw / 10000 + "px' height='" + _ResultBarHeight + "'></td>";
                                                    lit += "</tr></table></td>";
                                                }
                                                else
                                                {
                                                    // The pad width uses 100 minus pct, so filled plus
                                                    // pad always adds up to about bw percent of
                                                    // PollWidth, minus integer truncation.
                                                    lit += "<img src='" + bar + "' style='width:" + pct * _PollWidth * bw / 10000 + "px' height='" + _ResultBarHeight + "' border='0' vspace=1>";
                                                    lit += "<img src='" + barpad + "' style='width:" + (100 - pct) * _PollWidth * bw / 10000 + "px' height='" + _ResultBarHeight + "' border='0' vspace=1></td>";
                                                }
                                                if (!_SuppressVotePercent)
                                                {
                                                    // The percentage and count columns use the answers
                                                    // style after a fixed green colour, so a colour in
                                                    // that style overrides it.
                                                    lit = lit + "<td class=AEQPresult VALIGN=bottom WIDTH=9% ALIGN=RIGHT style='color:#008000;" + _PollAnswersStyle + "'>" + pctString + "%</td>";
                                                    lit = lit + "<td class=AEQPresult VALIGN=bottom WIDTH=8% ALIGN=RIGHT style='color:#00B000;" + _PollAnswersStyle + "'>(" + val + ")</td>";
                                                }
                                                lit += "</tr>"; 
                                            }
                                        }
                                        lit += "</table></div>";
                                    }
                                }

                                // Shown after the chart as well, subject to the same
                                // SuppressNbrVotes flag as the header total.
                                if (!_SuppressNbrVotes)
                                    lit = lit + "<br><span class=AEQPtotal>" + TotalVotes + ": " + votes + "</span>";

                                if (resetLog)
                                {
                                    SPQuery q = new SPQuery();
                                    // The poll ID comes from the item itself and is a number, so
                                    // it goes into the query without escaping.
                                    q.Query = "<Where><Eq><FieldRef Name='PollID' /><Value Type='Number'>" + item.ID + "</Value></Eq></Where>";
                                    SPListItemCollection logItems = logList.GetItems(q);
                                    int nbrItems = logItems.Count;
                                    lit += "&nbsp;|&nbsp;Logs=" + nbrItems;
                                    // The link posts back with target "__AEResetLog" and the poll
                                    // ID, which OnPreRender turns into a batch delete on the next
                                    // request; it appears only when log entries exist.
                                    if (nbrItems > 0)
                                        lit = lit + "&nbsp;..<a ONCLICK=\"javascript:__doPostBack('__AEResetLog', '" + item.ID + "');_spFormOnSubmitCalled = false;javascript:return false;\" href='#'><b>Reset Log</b></a>";
                                }

                                // Counts only rendered polls, and the limit check below compares
                                // against this counter.
                                nbrPolls = nbrPolls + 1;
                            }//result ID and response check
                        }// if date check

                        //exit if poll found
                        if ((nbrPolls >= _NbrOfPastPolls) || isMatch)
                            break;
                    }// if poll ID check
                }//foreach item

                // Total number of items in the whole log list, shown below all polls in the
                // resetlog view.
                if (resetLog)
                    lit += "<p style='margin-top:10px;border-top:1px solid #999999'>QuickPollsLog Items: " + logList.ItemCount + "</p>";
            }
            catch (Exception e)
            {
                // Error text is appended after polls that were already built, so a failure part
                // way still shows the earlier polls.
                lit = lit + "<b>QuickPolls</b> List Error:" + e.Message;
                if (trace)
                    dmp +="<li>" + e.StackTrace;
            }

            // The css option value is written as the contents of a style element, so it holds CSS
            // rules rather than a file path.
            if (!String.IsNullOrEmpty(_CSSfile))
                writer.Write("<style>"+_CSSfile+"</style>");
            writer.Write(lit);
            // Trace output is written after the polls, including entries from CreateChildControls
            // and OnPreRender as well as this method.
            if (trace)
                writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em'>" + dmp + "</ul>");
        }
    }
}
