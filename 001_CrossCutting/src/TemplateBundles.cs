/*
 * Lists three template bundle choices, one of which is All.
 */
namespace CrossCutting
{
    public enum TemplateBundles
    {
        Storting2017,
        Kommune2019,
        All,
    }
}
