/*
 * Defines a six-member enum with default values, so Add is 0 and Unknown is 5.
 */
using Calvomex.ModManager.Models;
using Calvomex.ModManager.Services;

namespace Calvomex.ModManager.ViewModels
{
    public enum SelectionReviewKind { Add, Remove, Update, Option, Choice, Unknown }
}
