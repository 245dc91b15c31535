/*
 * Progress callback; DuplicateAnalyzer passes it values from 0 to 99.
 */
namespace DuplicateAnalyzeClassLibrary
{
    public delegate void ExecutionProgressHandler(int progressValue);
}
