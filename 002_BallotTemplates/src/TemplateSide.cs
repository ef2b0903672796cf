/*
 * Names the two page sides a template has: Inside and Outside.
 */
using System.Xml.XPath;

namespace BallotTemplates
{
    public enum TemplateSide { Inside, Outside }
}
