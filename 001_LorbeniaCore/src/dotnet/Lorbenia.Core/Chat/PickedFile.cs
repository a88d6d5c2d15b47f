/*
 * Declares Picked, a refusal value or one of four media/file categories.
 */
namespace Lorbenia.Core.Chat;

public enum Picked { Refused, Image, Video, Audio, File }
