/*
 * Declares a COM-visible set of operations for production-line checks and data exchange, keyed by
 * a serial code. Every operation returns a bool for success and gives an error text through its
 * last out string, so a caller gets both the outcome and a reason.
 */
namespace SydaDor.eMES.DLLService
{
    /// <summary>
    /// The fixed GUID is the interface's COM identity, so clients registered against it stop
    /// binding if it changes. Dual means callers can use either vtable calls or IDispatch by name
    /// or dispatch ID.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("99D0E96E-1058-415D-9874-D34537625284")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    public interface IMESHelper
    {
        
        /// <summary>
        /// 检查机器是否能够在此站位生产
        /// </summary>
        /// <param name="iSN">机身码</param>
        /// <param name="iResCode">设备编码</param>
        /// <param name="oErrMessage">错误信息</param>
        /// <returns>true 成功 or  false 失败</returns>
        [System.Runtime.InteropServices.DispId(12)]
        bool CheckRoutePassed(string iSN,string iResCode,out string oErrMessage);

        /// <summary>
        /// Only CheckRoutePassed pins its dispatch ID. The runtime assigns IDs to this and the
        /// other members, so late-bound callers rely on those IDs staying the same.
        /// </summary>
        bool GetRcardMOInfo(string iSN, out string oMoCode, out string oErrMessage);


        bool CheckUserAndResourcePassed(string iUserCode, string iResCode, string iPassWord, out string oErrMessage);


        bool GetAddressRangeByMO(string iSN, out string oWIFI, out string oBT, out string oCode1, out string oCode2, out string oCdoe3, out string oErrMessage);

        bool SetAddressInfo(string iSN, string iWIFI, string iBT, string iCode1, string iCode2, string iCode3, out string oErrorMessage);

        bool SetTestDetail(string iSN, string iTestResult,string iResCode,
            string[] iTestDetail, out string oErrMessage);


        bool GetMEIOrNetCodeRange(string iSnCode, string iIMEI1, string iNetCode, out string oIMEI1, out string oIMEI2, out string oMEID, out string oNetCode, out string oPSN, out string oID1, out string oID2, out string oID3, out string oID4, out string oID5, out string oErrMessage);

        bool SetIMEIInfo(string iSnCode, string iIMEI1, out string oErrMessage);

        bool GetMobileAllInfo(string iSnCode, out string oWIFI, out string oBT,
            out string oCode1, out string oCode2, out string oCode3,
            out string oIMEI1, out string oIMEI2, out string oMEID, out string oNetCode,
            out string oPSN, out string oID1, out string oID2, out string oID3, out string oID4, out string oID5, out string oErrorMessage);

        bool SetMobileData(string iTSN, string iSN, string iSourceCode, string iOperator, string iResult, string iErrCode, string flag, out string oErrorMessage);

        bool SetPcbaData(string iSN, string iResCode, string iOperator, string iResult, string iErrCode, out string oErrMessage);

        /// <summary>
        /// In a dual interface the vtable slots follow declaration order, so new members go after
        /// this one to keep early-bound clients working.
        /// </summary>
        bool GoMo(string iMO, string iSN, string iResCode, out string oErrMessage);
    }
}
