// Imported by first-commit files; holds nothing.
namespace NetWork
{
}
