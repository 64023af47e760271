/*
 * A three-step ordered scale whose default value is Low.
 */
namespace DranoVia.Core;

public enum Confidence
{
    Low = 0,
    Medium = 1,
    High = 2,
}
