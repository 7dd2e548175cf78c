/*
 * Defines the label shapes Ellipce and RoundRect, numbered from one rather than zero.
 */
namespace Common;

public enum SLabelType
{
    Ellipce = 1,
    RoundRect = 2,
};
