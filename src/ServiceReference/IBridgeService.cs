namespace ComBridge.ServiceReference {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://kactus", ConfigurationName="ServiceReference.IKNmIcpsfWCF", SessionMode=System.ServiceModel.SessionMode.Required)]
    public interface IBridgeService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmIcpsfWCF/AS_ApplyUpdates", ReplyAction="http://kactus/IKNmIcpsfWCF/AS_ApplyUpdatesResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData) ;
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmIcpsfWCF/AS_GetRecords", ReplyAction="http://kactus/IKNmIcpsfWCF/AS_GetRecordsResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData) ;
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmIcpsfWCF/AS_DataRequest", ReplyAction="http://kactus/IKNmIcpsfWCF/AS_DataRequestResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_DataRequest(string ProviderName, object[] Data) ;
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmIcpsfWCF/AS_GetProviderNames", ReplyAction="http://kactus/IKNmIcpsfWCF/AS_GetProviderNamesResponse")]
        object AS_GetProviderNames() ;
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmIcpsfWCF/AS_GetParams", ReplyAction="http://kactus/IKNmIcpsfWCF/AS_GetParamsResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_GetParams(string ProviderName, ref object OwnerData) ;
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmIcpsfWCF/AS_RowRequest", ReplyAction="http://kactus/IKNmIcpsfWCF/AS_RowRequestResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData) ;
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmIcpsfWCF/AS_Execute", ReplyAction="http://kactus/IKNmIcpsfWCF/AS_ExecuteResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData) ;
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmIcpsfWCF/ProgramLogin", ReplyAction="http://kactus/IKNmIcpsfWCF/ProgramLoginResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError) ;
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmIcpsfWCF/Generic", ReplyAction="http://kactus/IKNmIcpsfWCF/GenericResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        int Generic(object[] pDataIN, out object[] pDataOUT) ;
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmIcpsfWCF/BuscarFechaServidor", ReplyAction="http://kactus/IKNmIcpsfWCF/BuscarFechaServidorResponse")]
        System.DateTime BuscarFechaServidor() ;

        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmIcpsfWCF/ActualizarSalidas", ReplyAction="http://kactus/IKNmIcpsfWCF/ActualizarSalidasResponse")]
        void ActualizarSalidas(string pStCodProg) ;

        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmIcpsfWCF/BuscarPathProgramaArreglo", ReplyAction="http://kactus/IKNmIcpsfWCF/BuscarPathProgramaArregloResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT) ;
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmIcpsfWCF/GenerarRMT", ReplyAction="http://kactus/IKNmIcpsfWCF/GenerarRMTResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        int GenerarRMT(object[] pDataIN) ;

        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmIcpsfWCF/AsignaEmpresa", ReplyAction="http://kactus/IKNmIcpsfWCF/AsignaEmpresaResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        void AsignaEmpresa(object[] pDataIN) ;                
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmIcpsfWCF/EjecutarSQL", ReplyAction="http://kactus/IKNmIcpsfWCF/EjecutarSQLResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError) ;
    }
}
