/*
 * Declares two abstract operations that a folder layout applies to a CardTreeNodeWrap2 member.
 */
namespace Scriptorium
{
	internal abstract class AFolderLayout
	{
		internal abstract bool AdvanceFolderLayout(CardTreeNodeWrap2 folderMember);
		internal abstract void SetFolderSize(CardTreeNodeWrap2 folderMember);
	}
}
