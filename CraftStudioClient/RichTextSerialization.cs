/*
 * Converts lists of rich-text blocks to and from a compact string form, and builds blocks from a
 * small Markdown subset. Serialize writes each block as a NUL separator, a one-letter type code,
 * an indent character and the concatenated span texts, and it can escape NUL and backslash so the
 * result holds no raw NUL. Deserialize undoes the optional escaping and then splits on NUL to
 * rebuild TextBlocks. ParseMarkdown groups lines into blocks and runs each line through two link
 * passes, which turn link syntax and bare URLs into link spans.
 */
using NuclearWinter.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CraftStudio
{
	internal class RichTextSerialization
	{
		/// <summary>
		/// Only each span's Text is written, so span types are lost and a later Deserialize yields
		/// plain content per block.
		/// </summary>
		public static string Serialize(List<TextBlockData> _lBlocks, bool _bEscape = false)
		{
			StringBuilder sbResult = new StringBuilder();
			foreach (TextBlockData data in _lBlocks)
				SerializeTextBlock(sbResult, data.BlockType, data.IndentLevel, data.Content);

			string strResult = sbResult.ToString();
			return _bEscape ? EscapeNul(strResult) : strResult;
		}
		public static string Serialize(List<TextBlock> _lBlocks, bool _bEscape = false)
		{
			StringBuilder sbResult = new StringBuilder();
			foreach (TextBlock block in _lBlocks)
				SerializeTextBlock(sbResult, block.BlockType, block.IndentLevel, block.Content);

			string strResult = sbResult.ToString();
			return _bEscape ? EscapeNul(strResult) : strResult;
		}
		private static void SerializeTextBlock(StringBuilder _strbText, TextBlockType _blockType, int _iIndentLevel, TextSoup _content)
		{
			// The leading NUL is the block separator that Deserialize splits on, so content must
			// not itself contain NUL unless escaped.
			_strbText.Append('\0');
			_strbText.Append(GetTextBlockTypeCode(_blockType));
			_strbText.Append(GetIndentLevelCode(_iIndentLevel));
			foreach (TextSpan span in _content.Spans)
			{
				_strbText.Append(span.Text);
			}
		}

		private static Regex sEscapeRegex = new Regex(@"\0|\\");
		private static string EscapeNul(string _str)
		{
			// A single regex pass handles both characters at once, so a backslash produced for one
			// match is never rescanned.
			return sEscapeRegex.Replace(_str, m => m.Value == "\0" ? @"\0" : @"\\");
		}

		public static List<TextBlock> Deserialize(RichTextArea _textArea, string _strText, bool _bUnescape = false)
		{
			List<TextBlock> lBlocks = new List<TextBlock>();
			if (_bUnescape)
			{
				// Alternation is tried left to right at each position, so an escaped backslash
				// followed by 0 (backslash, backslash, 0) unescapes to a backslash then the digit
				// 0, not to NUL.
				Regex regexUnescape = new Regex(@"\\0|\\\\");
				_strText = regexUnescape.Replace(_strText, m => m.Value == @"\0" ? "\0" : @"\");
			}
			// Empty entries are dropped, so the empty piece before the first NUL is skipped; each
			// remaining piece needs at least two characters for its type and indent codes.
			foreach (string strBlock in _strText.Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries))
			{
				TextBlock block = new TextBlock
					(
						_textArea,
						strBlock.Substring(2, strBlock.Length - 2),
						GetTextBlockTypeFromCode(strBlock[0]),
						GetIndentLevelFromCode(strBlock[1])
					);
				lBlocks.Add(block);
			}

			return lBlocks;
		}
		public static TextBlockType GetTextBlockTypeFromCode(Char _blockTypeCode)
		{
			switch (_blockTypeCode)
			{
				case 'p':
					return TextBlockType.Paragraph;
				case 'h':
					return TextBlockType.Header1;
				case 's':
					return TextBlockType.Header2;
				case 'o':
					return TextBlockType.OrderedList;
				case 'u':
					return TextBlockType.UnorderedList;
				default:
					// Any unknown code character, including a malformed block, aborts the whole
					// Deserialize call.
					throw new NotSupportedException();
			}
		}

		public static char GetTextBlockTypeCode(TextBlockType _blockType)
		{
			switch(_blockType)
			{
				case TextBlockType.Paragraph:
					return 'p';
				case TextBlockType.Header1:
					return 'h';
				case TextBlockType.Header2:
					return 's';
				case TextBlockType.OrderedList:
					return 'o';
				case TextBlockType.UnorderedList:
					return 'u';
				default:
					throw new NotSupportedException();
			}
		}
		public static char GetTextSpanTypeCode(TextSpanType _spanType)
		{
			switch (_spanType)
			{
				case TextSpanType.Text:
					return 't';
				case TextSpanType.Link:
					return 'l';
				default:
					throw new NotSupportedException();
			}
		}

		public static int GetIndentLevelFromCode(Char _indentLevelCode)
		{
			// Inverse of GetIndentLevelCode: character 3 gives indent 2.
			return _indentLevelCode - 1;
		}
		public static Char GetIndentLevelCode(int _iIndentLevel)
		{
			// The offset of one keeps indent 0 from encoding as NUL, which would be taken for a
			// block separator; indent 0 becomes character 1.
			return (Char)(1 + _iIndentLevel);
		}

		public static List<TextBlock> ParseMarkdown(RichTextArea _textArea, string _strText)
		{
			List<TextBlock> lBlocks = new List<TextBlock>();
			TextBlock currentBlock = null;
			TextSpan currentSpan = null;
			foreach (string strLine in _strText.Split('\n'))
			{
				// A blank line ends the current block, so the next non-blank line starts a new
				// one.
				if (strLine == "")
				{
					currentBlock = null;
					continue;
				}

				string strLineText = strLine;

				if (currentBlock == null)
				{
					currentBlock = new TextBlock(_textArea, "", TextBlockType.Paragraph, 0);
					lBlocks.Add(currentBlock);
					currentSpan = currentBlock.Content.Spans[0];

					// Block markers are only checked on a block's first line; "## " cannot match
					// the "# " test because its second character is '#'.
					if (strLineText.StartsWith("# "))
					{
						currentBlock.BlockType = TextBlockType.Header1;
						strLineText = strLineText.Substring(2);
					}
					else if (strLineText.StartsWith("## "))
					{
						currentBlock.BlockType = TextBlockType.Header2;
						strLineText = strLineText.Substring(3);
					}
					else if (strLineText.StartsWith("* "))
					{
						currentBlock.BlockType = TextBlockType.UnorderedList;
						strLineText = strLineText.Substring(2);
					}
					else if (strLineText.StartsWith("1. "))
					{
						currentBlock.BlockType = TextBlockType.OrderedList;
						strLineText = strLineText.Substring(3);
					}
				}
				else
				{
					// A continuation line keeps its line break inside the same block by appending
					// it to the last span.
					currentSpan.Text += "\n";
				}

				List<TextSpan> lSpans = ParseMarkdownBlock(strLineText);
				// An empty remaining line, such as "# " alone, yields no spans, so the block keeps
				// only what it already had.
				if (lSpans.Count > 0)
				{
					// Merge the current text span into the first parsed text span
					if (
						currentSpan.SpanType == TextSpanType.Text && lSpans[0].SpanType == TextSpanType.Text)
					{
						// Joining adjacent text avoids a run of separate text spans for one
						// paragraph.
						lSpans[0].Text = currentSpan.Text + lSpans[0].Text;
						currentBlock.Content.Spans.Remove(currentSpan);
					}
					currentBlock.Content.Spans.AddRange(lSpans);
					currentSpan = lSpans[lSpans.Count - 1];
				}
			}
			return lBlocks;
		}
		public static List<TextSpan> ParseMarkdownBlock(string _strText)
		{
			List<TextSpan> lResultSpans = new List<TextSpan>();
			lResultSpans.Add(new TextSpan(_strText, TextSpanType.Text));

			// Markdown links go first; HandleMarkdownAction passes link spans through untouched,
			// so the URL pass never rescans a link's target.
			lResultSpans = HandleMarkdownAction(lResultSpans, CreateMarkdownLinks);
			lResultSpans = HandleMarkdownAction(lResultSpans, CreateLinks);
			
			return lResultSpans;
		}
		private static List<TextSpan> HandleMarkdownAction(List<TextSpan> _lSpans, Func<string, List<TextSpan>> _action)
		{
			List<TextSpan> lResultSpans = new List<TextSpan>();
			foreach (TextSpan span in _lSpans)
			{
				if (span.SpanType == TextSpanType.Text)
				{
					lResultSpans.AddRange(_action(span.Text));
				}
				else
				{
					lResultSpans.Add(span);
				}
			}
			return lResultSpans;
		}

		private static List<TextSpan> CreateMarkdownLinks(string _strText)
		{
			List<TextSpan> lResultSpans = new List<TextSpan>();

			int iPos = 0;
			for (Match match = MarkdownLinkRegex.Match(_strText); match.Success; match = match.NextMatch())
			{
				if (match.Index > 0)
					lResultSpans.Add(new TextSpan(_strText.Substring(iPos, match.Index - iPos), TextSpanType.Text));

				// Group 1 is the bracketed label and group 2 the parenthesized target.
				lResultSpans.Add(new TextSpan(match.Groups[1].Value, match.Groups[2].Value));

				// iPos marks where the next stretch of plain text begins; text after the last
				// match is added below.
				iPos = match.Index + match.Length;
			}
			if (iPos < _strText.Length)
				lResultSpans.Add(new TextSpan(_strText.Substring(iPos), TextSpanType.Text));
			return lResultSpans;
		}

		public static List<TextSpan> CreateLinks(string _strText)
		{
			List<TextSpan> lResultSpans = new List<TextSpan>();

			int iPos = 0;
			for (Match match = UrlRegex.Match(_strText); match.Success; match = match.NextMatch())
			{
				if (match.Index > 0)
					lResultSpans.Add(new TextSpan(_strText.Substring(iPos, match.Index - iPos), TextSpanType.Text));

				// A bare URL is both the visible text and the link target.
				lResultSpans.Add(new TextSpan(match.Value, match.Value));

				iPos = match.Index + match.Length;
			}
			if (iPos < _strText.Length)
				lResultSpans.Add(new TextSpan(_strText.Substring(iPos), TextSpanType.Text));
			return lResultSpans;
		}

		/// <summary>
		/// Matches an http, https, ftp or craftstudio scheme, a host with at least one dot, and an
		/// optional path that cannot end in punctuation such as a period or comma.
		/// </summary>
		public static Regex UrlRegex = new Regex(@"((http|ftp|https|craftstudio):\/\/[\w\-_]+(\.[\w\-_]+)+([\w\-\.,@?^=%&amp;:/~\+#]*[\w\-\@?^=%&amp;/~\+#])?)");
		/// <summary>
		/// The label may not contain '[' and the target may not contain ')', so the first ')' ends
		/// the link.
		/// </summary>
		public static Regex MarkdownLinkRegex = new Regex(@"\[([^\[]+)\]\(([^\)]+)\)");
	}
}
