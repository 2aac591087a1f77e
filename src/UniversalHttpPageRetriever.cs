/*
 * Supplies page parsing for HttpPageRetriever that marks each response OK without reading the page
 * body.
 */
using System;
using UnitDriverBase;
using UnitDriverCommon;

namespace UniversalUnitDriver 
{
    public class UniversalHttpPageRetriever : HttpPageRetriever 
    {
        protected override void ParseResultPage(RequestMsg requestMsg, string page, ResponseMsg responseMsg)
        {
            // Delegates to the four-argument overload with no internal HTTP response.
            ParseResultPage(requestMsg, page, responseMsg, null);
        }

        protected override void ParseResultPage(RequestMsg requestMsg, string page, ResponseMsg responseMsg, HttpResponseMsg internalResponseMsg)
        {
            try
            {
                responseMsg.ResponseParams.StatusCode = StatusCode.OK;
            }
            catch (Exception e)
            {
                // A failure while setting the status is handed to the base handler to fill in
                // responseMsg.
                ProcessException(e, responseMsg);
            }
        }
    }
}
