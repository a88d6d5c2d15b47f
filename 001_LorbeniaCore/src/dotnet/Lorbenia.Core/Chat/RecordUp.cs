/*
 * Declares VoiceVerdict, with Ok and four other outcomes: Empty, Short, Long, Big.
 */
namespace Lorbenia.Core.Chat;

public enum VoiceVerdict { Ok, Empty, Short, Long, Big }
