/*
 * Answers one yes-or-no question: is the driver installed now.
 */
namespace RalteVik.Companion.Diagnostics;

public interface IDriverProbe
{
    bool IsInstalled();
}
