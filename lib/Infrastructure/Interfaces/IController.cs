/*
 * Two parameterless steps, Initialize and Run, that an implementer must supply.
 */
namespace Alvario.Infrastructure.Interfaces;

public interface IController
{
    void Initialize();

    void Run();
}
