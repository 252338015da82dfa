/*
 * Three settings for spoken words: off, on, or both.
 */
namespace Stimmig;

enum spoken_words { off, on, both }
