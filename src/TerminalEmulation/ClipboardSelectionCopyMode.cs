namespace Rebex.TerminalEmulation
{
	/// <include file='ClipboardSelectionCopyMode.xml' path='docs/member[@name="ClipboardSelectionCopyMode"]/ClipboardSelectionCopyMode/*' />
	public enum ClipboardSelectionCopyMode
	{
		/// <overloads>
		/// <summary>
		/// Last selected block of text is automatically copied to clipboard. 
		/// </summary>
		/// </overloads>
		/// <include file='ClipboardSelectionCopyMode.xml' path='docs/member[@name="ClipboardSelectionCopyMode.CopyAutomatically"]/*' />
		CopyAutomatically,
		
		/// <overloads>
		/// <summary>
		/// Copy clipboard selection to clipboard is prohibited. 
		/// </summary>
		/// </overloads>
		/// <include file='ClipboardSelectionCopyMode.xml' path='docs/member[@name="ClipboardSelectionCopyMode.DoNotCopy"]/*' />
		DoNotCopy 	
	}
}
