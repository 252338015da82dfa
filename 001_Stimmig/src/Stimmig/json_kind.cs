namespace Stimmig;

/// <summary>
/// What kind of value a JSON body carries.
/// </summary>
enum json_kind
{
    /// <summary>
    /// Members count from zero in this order, so nothing is the default value.
    /// </summary>
    nothing,
    flag,
    number,
    text,
    list,

    /// <summary>
    /// An object.
    /// </summary>
    @record,
}
