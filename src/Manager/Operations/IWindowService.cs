/*
 * Contract for services that can create a window and show it.
 */
namespace Manager.Operations
{
    internal interface IWindowService
    {
        void CreateWindow();

        void ShowWindow();
    }
}
