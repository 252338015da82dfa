/*
 * Lets any style value render itself as CSS text.
 */
namespace Style;

public interface css_value
{
    string to_css();
}
