/*
 * Exception whose code doubles as its message and a Code property.
 */
using System;

namespace Lorbenia.Desktop.Infrastructure;

public sealed class VoiceException(string code) : Exception(code)
{
    public string Code { get; } = code;
}
