/*
 * Empty class with no members; only its type identity can be used.
 */
namespace Zalvotia.Ics.Ewc.Localization;

public class EwcResource
{
}
