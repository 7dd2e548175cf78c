/*
 * Carries a position as lat and lng double values that callers can read and set.
 */
using System;

namespace Common
{
    public interface ILocationEventArgs
    {
        Double lat { get; set; }
        Double lng { get; set; }
    }
}
