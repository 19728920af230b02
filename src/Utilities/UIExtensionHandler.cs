using System.Collections.Generic;

using System.Windows.Controls;


using NationalInstruments.WIFCore.ViewModels;

namespace NationalInstruments.WIFCore.Utilities
{
 /// <summary>
 /// Maps each extension view model to its navigation button, with at most one button per extension.
 /// </summary>
 public class UIExtensionHandler
 {

  Dictionary<ExtensionsViewModel, RadioButton> _buttonCollection = new Dictionary<ExtensionsViewModel, RadioButton>();

    public UIExtensionHandler()
    {
    }

    /// <summary>
    /// A second Add for a known extension keeps the first button and ignores the new one.
    /// </summary>
    public void Add(ExtensionsViewModel extension, RadioButton btn)
    {
        // add extension and button, if the extension is not yet known.
        if (!_buttonCollection.ContainsKey(extension))
        {
            _buttonCollection.Add(extension, btn);
        }
    }

    public void Remove(ExtensionsViewModel extension)
    {
        // remove the button, if the extension exists.
        if(_buttonCollection.ContainsKey(extension))
        {
            _buttonCollection.Remove(extension);
        }
    }

    public RadioButton GetButton(ExtensionsViewModel extension)
    {
        // get the button based on the extension. Get a null if it doesn't exist
        RadioButton btn = null;

        if (_buttonCollection.ContainsKey(extension))
        {
            btn = _buttonCollection[extension];
        }
        return btn;
    }
 }
}
