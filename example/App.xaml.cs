using System.Windows;

namespace MELVANOR.ImageProcessing.Example;

public partial class App : Application
{
}
