/*
 * Exposes the caller, whether the visit is local, and the site; enter takes a caller, a stamp and
 * a stay length.
 */
namespace StimmigServer;

interface visit
{
    caller who { get; }

    bool local { get; }

    string site { get; }

    bool may_try();

    Task enter(caller who, string stamp, stay lasting);

    Task leave();
}

enum stay { remembered, half_a_day, as_before }
