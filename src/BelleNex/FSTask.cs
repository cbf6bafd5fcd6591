/*
 * Immutable pair of a folder and a task mode; the static Empty holds a null folder and the default
 * mode.
 */
namespace BelleNex
{
    internal struct FSTask
    {
        static public readonly FSTask Empty;

        public readonly FSFolder folder;
        public readonly FSTaskMode mode;

        public FSTask(FSFolder folder, FSTaskMode mode)
        {
            this.folder = folder;
            this.mode = mode;
        }
    }
}
