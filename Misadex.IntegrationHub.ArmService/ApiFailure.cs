using Polly;

namespace Misadex.IntegrationHub.ArmService;

public static class ApiFailure
{
	/// <summary>
	/// A failed attempt as text: the exception's message, or the status and the start of the body.
	/// </summary>
	public static async Task<string> Describe(DelegateResult<HttpResponseMessage> result)
	{
		if (result.Exception != null)
			return result.Exception.Message;

		var response = result.Result;
		var body = string.Empty;
		try
		{
			body = (await response.Content.ReadAsStringAsync()).Trim();
		}
		catch (Exception e)
		{
			body = $"(the body could not be read: {e.Message})";
		}
		if (body.Length > 200)
			body = body[..200] + "…";
		return $"{(int)response.StatusCode} {response.StatusCode}" + (body.Length > 0 ? ": " + body : string.Empty);
	}
}
