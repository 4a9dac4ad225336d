/*
 * Contract for frontend handlers: a Path plus an asynchronous submission handler.
 */
using System.Threading.Tasks;

namespace Zenronor.FrontendHandler;

public interface Handler
{
    public string Path { get; }

    public Task handleSubmission(object target);
}
