/*
 * Picks a concrete interface handler from the rule element's "tipo" attribute and hands the
 * authorizer reply over to it. The constructor stores the file name and loads the rule file
 * through the base class. LogicaEspecifica logs the chosen type and builds one of four handlers
 * with that same file name. It passes on the base's _buf, and _ret by reference so the handler's
 * reply lands in _ret, and stores the handler's status. TraduzCodigoEspecifico explains this
 * class's own codes and leaves every other code to the last handler created.
 */
namespace BRIVONOR.UTIL
{
    using log4net;
    using System.Xml;

    public class XmlWALKAllInterfaces : XmlBasicRule
    {
        protected string _filename = "";
        protected XmlBasicRule _obj;

        public XmlWALKAllInterfaces(string filename)
        {
            this._filename = filename;
            base.OpenAndLoadRuleFile(filename);
        }

        protected override void LogicaEspecifica(XmlElement xe)
        {
            string tipo = base.GetValueAttribute(xe, "tipo");
            if (tipo != "")
            {
                base.logger.Warn("Utilizando interface: " + tipo);
                // Each of the four known values creates a new handler on every call. The handler
                // kept in _obj is later used to translate its error codes.
                switch (tipo)
                {
                    case "walksimulador":
                        this._obj = new XmlWALKSimulator(this._filename);
                        base.statusRetorno = this._obj.GeraRespostaAutorizador(this._buf, ref this._ret, xe);
                        return;

                    case "walkwebclient":
                        this._obj = new XmlWALKWebClient(this._filename);
                        base.statusRetorno = this._obj.GeraRespostaAutorizador(this._buf, ref this._ret, xe);
                        return;

                    case "walkisotranslator":
                        this._obj = new XmlWALKISOTranslator(this._filename);
                        base.statusRetorno = this._obj.GeraRespostaAutorizador(this._buf, ref this._ret, xe);
                        return;

                    case "walkrouter":
                        this._obj = new XmlWALKRouter(this._filename);
                        base.statusRetorno = this._obj.GeraRespostaAutorizador(this._buf, ref this._ret, xe);
                        return;
                }
                // 30: a type was given but matches none of the four values; 31: the attribute
                // value is empty.
                base.statusRetorno = 30;
            }
            else
            {
                base.statusRetorno = 31;
            }
        }

        protected override string TraduzCodigoEspecifico(int coderro)
        {
            switch (coderro)
            {
                case 30:
                    return "Tipo de interface nao encontrada";

                case 31:
                    return "Tipo de interface nao especificada no arquivo .XML";
            }
            // Codes other than 30 and 31 come from the handler created by the last
            // LogicaEspecifica call.
            return this._obj.TraduzCodigoErro(coderro);
        }
    }
}
