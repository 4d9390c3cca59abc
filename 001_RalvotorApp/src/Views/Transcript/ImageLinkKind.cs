/*
 * Two kinds of image link; Message is the default, value zero.
 */
namespace Ralvotor.App.Views.Transcript
{
    public enum ImageLinkKind { Message, Step }
}
