/*
 * Base for one displayed chat entry: it derives the entry's author kind and owning chat from a
 * Message and leaves buttons to subclasses. It also offers static helpers that format byte sizes
 * and split message text into plain and link tokens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Zenronor
{
    public abstract class ChatEntryBase
    {
        public delegate void ButtonHandler(ChatEntryBase chatEntry);
        public class Button { public ButtonHandler handler; public string text; }
        public enum AuthorType { OWN, SYSTEM, OTHER }
        public AuthorType authorType;
        public Message Message;
        public ChatObject target;

        public abstract void SetSingleButton(Button button);
        public abstract void SetTwoButtons(Button first, Button second);
        public abstract void RemoveButtons();


        /// <summary>
        /// The system check runs first, so a message from Main.ZenronorUser is SYSTEM whatever
        /// ownUser is.
        /// </summary>
        internal static AuthorType AuthorFromMessage(Message message, User ownUser)
        {
            if (message.Sender == Main.ZenronorUser)
                return AuthorType.SYSTEM;
            if (message.Sender == ownUser)
                return AuthorType.OWN;
            return AuthorType.OTHER;
        }

        protected ChatEntryBase(Message message, AuthorType authorType)
        {
            this.authorType = authorType;
            this.Message = message;
            // The chat the entry belongs to: the receiver for own messages and for any group
            // message, otherwise the sender.
            this.target = (authorType == AuthorType.OWN || message.Receiver is Group) ? message.Receiver : message.Sender;
        }

        /// <summary>
        /// Takes the unit from baseSize when given, else from size, and rounds to about three
        /// significant digits with at most two decimals. E.g. 1536 gives magnitude 1, 1.5 and "1.5
        /// KB". With baseSize the unit is left off: 524288 against 1048576 gives "0.5".
        /// </summary>
        public static string DisplaySize(long size, long baseSize = -1)
        {
            int magnitude = Math.Max(0, (int)Math.Log(baseSize == -1 ? size : baseSize, 1024.0));
            string magnitudeString = new[] { "B", "KB", "MB", "GB", "TB", "PB", "EB" }[magnitude];
            double floatDivisionRes = size / (double)(1L << (magnitude * 10));

            // A zero quotient skips rounding, since Log10(0) is negative infinity.
            double valueInMagnitude = floatDivisionRes == 0 ? 0 : Math.Round(floatDivisionRes, (int)Math.Max(0, Math.Min(2, 3 - Math.Log10(floatDivisionRes))));

            return valueInMagnitude + (baseSize == -1 ? " " + magnitudeString : "");
        }

        public enum TextTokenType { BARE, LINK };
        public struct TextToken
        {
            public TextTokenType type;
            public string text;
            // for link: url
            public string info;
        }

        /// <summary>
        /// The lookbehind makes a match end on a word character, slash or hash, so trailing
        /// punctuation stays in the plain text.
        /// </summary>
        private static readonly Regex hyperlinkRegex = new Regex(@"(?:www\.[^\s]+\.|http(?:s)?:\/\/)[^\s]+(?<=[\w/#])", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        public static List<TextToken> TokenizeMessage(string messageText)
        {
            Match match = hyperlinkRegex.Match(messageText);
            int nextIndexAfterMatch = 0;
            if (match.Success)
            {
                var tokenized = new List<TextToken>();
                do
                {
                    tokenized.Add(new TextToken { type = TextTokenType.BARE, text = messageText.Substring(nextIndexAfterMatch, match.Index - nextIndexAfterMatch) });
                    tokenized.Add(new TextToken { type = TextTokenType.LINK, text = match.Value, info = match.Value.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "https://" + match.Value : match.Value });
                    nextIndexAfterMatch = match.Index + match.Length;
                    match = match.NextMatch();
                } while (match.Success);

                tokenized.Add(new TextToken { type = TextTokenType.BARE, text = messageText.Substring(nextIndexAfterMatch) });
                return tokenized;
            }
            return null;
        }

    }
}
