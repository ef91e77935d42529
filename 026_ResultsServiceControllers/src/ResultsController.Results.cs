using System.Collections.Generic;
using System.Net.Http;
using Brabefen.ContentAnalysis.BusinessLogic;
using Brabefen.ContentAnalysis.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ResultsService.Controllers
{
	public partial class ResultsController
	{
		private HttpResponseMessage JobResult(string tenantJobId, int summaryOption)
		{
			return JsonResponse(new FileAnalysisService()
				.GetJobResultsWithContentType(_userContext.CurrentTenant, tenantJobId, summaryOption, _userContext.UserName));
		}

		private HttpResponseMessage SubFilesResult(IEnumerable<string> tenantFileIds)
		{
			return JsonResponse(new FileAnalysisData()
				.GetFileResultsWithSubFiles(_userContext.CurrentTenant, tenantFileIds, _userContext.UserName));
		}

		private HttpResponseMessage JsonResponse(object result)
		{
			string response = JsonConvert.SerializeObject(result, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore });
			return Request.CreateResponse(JToken.Parse(response));
		}
	}
}
