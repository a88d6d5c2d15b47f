/*
 * Declares the five Markdown block kinds: heading, paragraph, item, code, quote.
 */
namespace Lorbenia.Core.Chat;
public enum Block { Heading, Paragraph, Item, Code, Quote }
