/*
 * Turns six rich-text header and footer sections into slash-coded layout strings, and keeps each
 * section's plain text and color. Parse passes every section through a RichTextBox and takes the
 * color and font found at the start of its text. It rewrites '&'-prefixed keywords into codes such
 * as /p or /ds, then puts font codes and a /l, /c or /r alignment code in front. The keyword table
 * built by the constructor feeds the regular expression used for each section. Parse fills Colors
 * by position, so the properties hold results only after it returns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using System.Text;
using System.Text.RegularExpressions;
using Kingdee.BOS.Resource;

namespace Kingdee.BOS.App.KDSService
{
    public class HeaderAndFooterParser
    {
        /// <summary>
        /// Keys are keyword texts without the leading '&amp;'. Values are slash codes, or literal
        /// text that is copied into the output.
        /// </summary>
        private Dictionary<string, string> _keywords;

        public PrintContext Context { get; private set; }

        #region 表头表尾文本内容(包含样式标记)
        /// <summary>
        /// Header and Footer join their three segments in left, center, right order.
        /// </summary>
        public String Header { get; private set; }

        /// <summary>
        /// Each segment is an alignment code, then the font codes, then the converted text. The
        /// matching Text property holds the plain RTF text, with keywords left as typed.
        /// </summary>
        public String HeaderLeft { get; private set; }

        public String HeaderLeftText { get; private set; }

        public String HeaderCenter { get; private set; }

        public String HeaderCenterText { get; private set; }

        public String HeaderRight { get; private set; }

        public String HeaderRightText { get; private set; }

        public String Footer { get; private set; }

        public String FooterLeft { get; private set; }

        public String FooterLeftText { get; private set; }

        public String FooterCenter { get; private set; }

        public String FooterCenterText { get; private set; }

        public String FooterRight { get; private set; }

        public String FooterRightText { get; private set; }
        #endregion

        #region 表头表尾颜色
        /// <summary>
        /// Six colors in Parse order: header left, center and right, then footer left, center and
        /// right.
        /// </summary>
        public Color[] Colors { get; private set; }
        #endregion

        #region 关键字
        public static readonly string KEYWORD_PAGE_INDEX = ResManager.LoadKDString("[页码]", "002417030020370", SubSystemType.KDS, new object[0]);

        public static readonly string KEYWORD_PAGE_COUNT = ResManager.LoadKDString("[总页数]", "002417030020371", SubSystemType.KDS, new object[0]);

        public static readonly string KEYWORD_DATE = ResManager.LoadKDString("[日期]", "002417030020372", SubSystemType.KDS, new object[0]);

        public static readonly string KEYWORD_TIME = ResManager.LoadKDString("[时间]", "002417030020373", SubSystemType.KDS, new object[0]);

        public static readonly string KEYWORD_REPORT_NAME = ResManager.LoadKDString("[文件]", "002417030020374", SubSystemType.KDS, new object[0]);

        public static readonly string KEYWORD_SHEET_NAME = ResManager.LoadKDString("[页签名]", "002417030020375", SubSystemType.KDS, new object[0]);

        public static readonly string KEYWORD_USER_NAME = ResManager.LoadKDString("[制作人]", "002417030020376", SubSystemType.KDS, new object[0]);

        public static readonly string KEYWORD_AUDIT_NAME = ResManager.LoadKDString("[审核人]", "002417000003998", SubSystemType.KDS, new object[0]);
        #endregion

        /// <summary>
        /// The caller owns the result and disposes it to release the cloned font.
        /// </summary>
        private HeaderAndFooterParser.RtfColorFontAndText GetRtfColorFontAndText(string rtf)
        {
            using (var rtb = new RichTextBox())
            {
                rtb.Rtf = rtf;
                // A zero-length selection at position 0 makes SelectionColor and SelectionFont
                // report the formatting at the start of the text. Formatting changes later in the
                // section are not kept.
                rtb.Select(0, 0);

                string keywordReg = BuildKeywordReg();

                var result = new RtfColorFontAndText();
                result.Color = rtb.SelectionColor;
                // Cloned so the result holds its own Font, independent of the RichTextBox that is
                // disposed on return.
                result.Font = (Font)rtb.SelectionFont.Clone();

                // The do-while reads a character before it tests the index, so empty or
                // whitespace-only text must not reach it. Such text leaves Text empty.
                if (!string.IsNullOrWhiteSpace(rtb.Text))
                {
                    var index = 0;
                    do
                    {                        
                        string testStr;
                        int next;

                        // Example: "Page &p of &pc" becomes "Page /p of /pc". A '&' with no
                        // keyword after it is dropped along with the next character, so "a&zb"
                        // becomes "ab".
                        if (rtb.Text.Substring(index, 1) == "&")
                        {
                            var match = Regex.Match(rtb.Text.Substring(index), keywordReg);
                            if (match.Success)
                            {
                                next = match.Length;
                                // The match includes the '&', which is cut off to form the
                                // dictionary key.
                                testStr = _keywords[match.Value.Substring(1)];
                            }
                            else
                            {
                                next = 2;
                                testStr = "";
                            }
                        }
                        else
                        {
                            next = 1;
                            // A literal '/' is doubled because each code this parser emits starts
                            // with '/'.
                            testStr = rtb.Text.Substring(index, 1).Replace("/", "//");
                        }

                        result.Text.Append(testStr);
                            
                        index = index + next;
                    } while (index < rtb.TextLength);
                }

                return result;
            }
        }

        public HeaderAndFooterParser()
        {
            RegisteKeywords();
        }

        //获取页眉页脚的文本部分
        private string GetHeaderAndFooterText(string rtf)
        {
            using (var rtb = new RichTextBox())
            {
                rtb.Rtf = rtf;
                return rtb.Text;
            }

        }


        /// <summary>
        /// Setting Rtf to an invalid string throws. All six results are disposed when the block
        /// ends, after their fonts have been turned into codes.
        /// </summary>
        public void Parse(string headerLeftRtf, string headerCenterRtf, string headerRightRtf, string footerLeftRtf, string footerCenterRtf, string footerRightRtf)
        {
            using (var headerLeftRtfObj = GetRtfColorFontAndText(headerLeftRtf))
            using (var headerCenterRtfObj = GetRtfColorFontAndText(headerCenterRtf))
            using (var headerRightRtfObj = GetRtfColorFontAndText(headerRightRtf))
            using (var footerLeftRtfObj = GetRtfColorFontAndText(footerLeftRtf))
            using (var footerCenterRtfObj = GetRtfColorFontAndText(footerCenterRtf))
            using (var footerRightRtfObj = GetRtfColorFontAndText(footerRightRtf))
            {
                Colors = new Color[6];

                var total = new StringBuilder();

                // index runs from 0 to 5 and is advanced after every section, footer left
                // included, so it matches the Colors order.
                int index = 0;

                HeaderLeftText = GetHeaderAndFooterText(headerLeftRtf);
                HeaderLeft = string.Format("/l{0}", ParseDetail(index, headerLeftRtfObj));
                index++;
                HeaderCenterText = GetHeaderAndFooterText(headerCenterRtf);
                HeaderCenter = string.Format("/c{0}", ParseDetail(index, headerCenterRtfObj));
                index++;
                HeaderRightText = GetHeaderAndFooterText(headerRightRtf);
                HeaderRight = string.Format("/r{0}", ParseDetail(index, headerRightRtfObj));

                // Example: left text "Page &p" in plain 10pt Arial gives the segment
                // /l/fn"Arial"/fz"10"/fb0/fi0/fk0/fu0Page /p.
                Header = string.Format("{0}{1}{2}",HeaderLeft,HeaderCenter,HeaderRight);

                index++;

                FooterLeftText = GetHeaderAndFooterText(footerLeftRtf);
                FooterLeft = string.Format("/l{0}", ParseDetail(index, footerLeftRtfObj));
                index++;
                FooterCenterText = GetHeaderAndFooterText(footerCenterRtf);
                FooterCenter = string.Format("/c{0}", ParseDetail(index, footerCenterRtfObj));
                index++;
                FooterRightText = GetHeaderAndFooterText(footerRightRtf);
                FooterRight = string.Format("/r{0}", ParseDetail(index, footerRightRtfObj));

                Footer = string.Format("{0}{1}{2}", FooterLeft, FooterCenter, FooterRight);

            }
        }

        /// <summary>
        /// Colors must already be allocated. The color goes to slot colorIndex, and the font codes
        /// come before the text.
        /// </summary>
        private string ParseDetail(int colorIndex, RtfColorFontAndText rtfObj)
        {
            var total = new StringBuilder();
            Colors[colorIndex] = rtfObj.Color;

            total.Append(BuildFontString(rtfObj.Font));
            total.Append(rtfObj.Text);

            return total.ToString();
        }

        /// <summary>
        /// The order is fixed: name and size in quotes, then bold, italic, strikeout and underline,
        /// each as 0 or 1.
        /// </summary>
        private string BuildFontString(Font font)
        {
            var fontString = new StringBuilder();

            fontString.AppendFormat("/fn\"{0}\"", font.Name);
            fontString.AppendFormat("/fz\"{0}\"", font.Size.ToString());
            fontString.AppendFormat("/fb{0}", font.Bold ? 1 : 0);
            fontString.AppendFormat("/fi{0}", font.Italic ? 1 : 0);
            fontString.AppendFormat("/fk{0}", font.Strikeout ? 1 : 0);
            fontString.AppendFormat("/fu{0}", font.Underline ? 1 : 0);

            return fontString.ToString();
        }

        private string BuildKeywordReg()
        {
            var result = new StringBuilder();

            // Each alternative is anchored with '^', starts with '&' and has its brackets escaped.
            // Longest keys come first because the regex takes the first alternative that matches.
            // With "p" ahead of "pc", "&pc" would be read as "&p" plus a literal "c".
            foreach (var k in _keywords.OrderByDescending(p => p.Key.Length))
            {
                if (result.Length > 0)
                {
                    result.Append("|");
                }
                result.AppendFormat("^&{0}", k.Key.Replace("[", "\\[").Replace("]", "\\]"));
            }

            return result.ToString();
        }

        /// <summary>
        /// The name keywords take their values from Context at the time of this call, or an empty
        /// string while Context is null.
        /// </summary>
        private void RegisteKeywords()
        {
            if (_keywords != null)
            {
                _keywords.Clear();
            }
            else
            {
                _keywords = new Dictionary<string, string>();
            }

            _keywords = new Dictionary<string, string>();
            // The short forms "p" and "pc" give the same codes as the page index and page count
            // keywords.
            _keywords.Add("p", "/p");
            _keywords.Add("pc", "/pc");
            _keywords.Add(HeaderAndFooterParser.KEYWORD_PAGE_INDEX, "/p");
            _keywords.Add(HeaderAndFooterParser.KEYWORD_PAGE_COUNT, "/pc");
            _keywords.Add(HeaderAndFooterParser.KEYWORD_DATE, "/ds");
            _keywords.Add(HeaderAndFooterParser.KEYWORD_TIME, "/ts");
            _keywords.Add(HeaderAndFooterParser.KEYWORD_REPORT_NAME, this.Context == null ? string.Empty : this.Context.ReportCaption);
            _keywords.Add(HeaderAndFooterParser.KEYWORD_SHEET_NAME, this.Context == null ? string.Empty : this.Context.SheetName);
            _keywords.Add(HeaderAndFooterParser.KEYWORD_USER_NAME, this.Context == null ? string.Empty : this.Context.UserName);
            _keywords.Add(HeaderAndFooterParser.KEYWORD_AUDIT_NAME, this.Context == null ? string.Empty : this.Context.Auditor);
        }
        

        /// <summary>
        /// Dispose releases only the font, which is the clone made in GetRtfColorFontAndText.
        /// </summary>
        private class RtfColorFontAndText : IDisposable
        {
            public Color Color;
            public Font Font;
            public StringBuilder Text;

            public RtfColorFontAndText()
            {
                Text = new StringBuilder();
            }

            public void Dispose()
            {
                Font.Dispose();
            }
        }
    }
}
