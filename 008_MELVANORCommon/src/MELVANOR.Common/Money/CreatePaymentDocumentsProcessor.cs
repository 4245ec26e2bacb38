/*
 * Creates or refreshes the cash documents (pay orders) tied to a payment operation. Execute
 * resolves the payment source and, unless updateData is set, finds the contract and client from
 * whichever context object the payment came from. InitPrintArgs and InitKassaPrintArgs then build
 * and number the print arguments, and AddPayOrder stores them through PayOrderItemsFactory. With
 * updateData set, Execute rewrites the date and sum of the operation's existing orders. The
 * private fields carry state from Execute to the helpers, and Execute does not reset them between
 * calls.
 */
using System;
using System.Data;
using XL.Base;
using XL.Base.Calculations;
using XL.Base.Clients;
using XL.Base.Common;
using XL.Base.Common.Core;
using XL.Base.Dogovors;
using XL.Base.Dogovors.DefaultDogovor;
using XL.Base.Dogovors.Tasks;
using XL.Base.Money;
using XL.Base.Operations;
using XL.Base.Payments;
using XL.Base.Print;
using XL.Base.Sources;

namespace MELVANOR.Common.Money
{
    public class CreatePaymentDocumentsProcessor
    {
        /// <summary>
        /// Print arguments built by InitPrintArgs and handed to AddPayOrder by Execute; they are
        /// only built when a contract was resolved.
        /// </summary>
        private PrintArgs _printArgs;
        /// <summary>
        /// Contract found from the context: set directly for a BaseDogovor context, or loaded by
        /// DogovorIdBegin for operation and calculation contexts.
        /// </summary>
        private BaseDogovor _contract;
        private ClientInfo _client;
        /// <summary>
        /// Operation the payment was made from; used only to find the client and contract.
        /// </summary>
        private Operation _calcOperation;
        private Operation _paymentOperation;
        /// <summary>
        /// Payment order context; its SourceTypeId replaces the source taken from the operation.
        /// </summary>
        private PayTask _payment;
        /// <summary>
        /// Payment source; its CreateCashPointDoucments flag decides whether Execute creates
        /// documents.
        /// </summary>
        private SourceObject _source;

        public CreatePaymentDocumentsProcessor()
        {
        }
        /// <summary>
        /// Builds print arguments for one cash document. MoneyDirection.Input gives document id 997
        /// titled "ПКО", and any other direction gives 998 titled "РКО". The sum always comes from
        /// the payment operation.
        /// </summary>
        protected PrintArgs InitKassaPrintArgs(Operation paymentOperation, SourceObject sourceType, BaseDogovor contract, ClientInfo client, IDbTransaction transaction)
        {
            string dogovorTitle = "";
            // The "based on contract" text uses the contract number and a date. For BaseXPContract
            // the date comes from OpenedInfo.DateTimeFrom in the configured format; for other
            // contracts it is FactCreationDate as dd.MM.yyyy. Contract number 15 yields "15 от
            // <date> г.".
            if (contract != null)
            {
                if (contract is MELVANOR.Common.Contracts.Base.BaseXPContract)
                {
                    dogovorTitle = contract.StringNumber + " от " + (contract as MELVANOR.Common.Contracts.Base.BaseXPContract).OpenedInfo.DateTimeFrom.ToString(XL.Base.Config.DefaultDateFormat) + " г.";
                }
                else
                {
                    dogovorTitle = contract.StringNumber + " от " + contract.FactCreationDate.ToString("dd.MM.yyyy") + " г.";
                }

             }

            PrintArgs args = null;
            if (paymentOperation.Direction == MoneyDirection.Input)
            {
                args = new PrintArgs(997);
                args.DocumentTitle = "ПКО";
            }
            else
            {
                args = new PrintArgs(998);
                args.DocumentTitle = "РКО";
            }

            args.Summ = paymentOperation.Sum;
            // Text1 is only set when a title was built, which requires a contract.
            if (!string.IsNullOrEmpty(dogovorTitle))
            {
                args.Text1 = "На основании договора " + dogovorTitle;
            }

            // A missing client or contract is recorded as id -1 and a null contract number.
            args.ClientId = client != null ? client.ID : -1L;
            args.AdditionalParams = "";
            args.DogovorId = contract != null ? contract.ID : -1L;
            args.DogovorStringNumber = contract != null ? contract.StringNumber : null;
            // Filial, company, director and accountant fields are only filled when the contract's
            // filial is in FilialsBuffer; otherwise they keep their PrintArgs defaults.
            if (XL.Base.Filials.Config.FilialsBuffer.ContainsKey(contract.FilialId))
            {
                string kassir = "";
                var filial = XL.Base.Filials.Config.FilialsBuffer[contract.FilialId];
                if (args != null)
                {
                     args.FilialId = contract.FilialId;
                     args.FilialTitle = filial.Title;
                     var company = contract.Company;
                     // Missing company values become empty strings rather than null.
                     args.CompanyName = (company != null ? company.CompanyName : null) ?? "";
                     args.CompanyShortName = (company != null ? company.CompanyShortName : null) ?? "";
                     args.StructTitle = (company != null ? company.StructTitle : null) ?? "";
                    // When the company has no struct title, the filial's StructName is used
                    // instead.
                    if (string.IsNullOrEmpty(args.StructTitle))
                    {
                        args.StructTitle = filial.StructName;
                    }
                    args.Director = (company != null ? company.DirectorFIO : null) ?? "";
                    args.Accountant = (company != null ? company.BuxFIO : null) ?? "";
                    // The cashier name set here is an empty string.
                    args.Kassir = kassir;
                }
                
            }

            return args;
        }

        /// <summary>
        /// Fills _printArgs only when a contract is known. It then gives the document the next
        /// number in the contract company's sequence for the current source. The current input and
        /// output order numbers are both read, and each plus one is the candidate. For example, a
        /// current input number of 41 gives an input document number 42.
        /// </summary>
        protected void InitPrintArgs(long userId, string userName, IDbTransaction transaction)
        {
            SourceObject sourceType = _source;
            
            if (_contract != null)
            {
                _printArgs = InitKassaPrintArgs(_paymentOperation, sourceType, _contract, _client, transaction);
                int dogovorCurrentPayOrderNumber = new OperationItemsFactory().GetCurrentPayOrderNumber(_contract.CompanyId, MoneyDirection.Input, sourceType, transaction);
                int dogovorCurrentChargeOrderNumber = new OperationItemsFactory().GetCurrentPayOrderNumber(_contract.CompanyId, MoneyDirection.Output, sourceType, transaction);
                int pko = dogovorCurrentPayOrderNumber + 1;
                int rko = dogovorCurrentChargeOrderNumber + 1;

                if (_printArgs != null)
                {
                    // Document id 997 takes the next input number; ids 998 and 999 take the next
                    // output number.
                    switch (_printArgs.DocumentId)
                    {
                        case 997:
                            _printArgs.DocumentNumber = pko;
                            pko = pko + 1;
                            break;

                        case 998:
                        case 999:
                            _printArgs.DocumentNumber = rko;
                            rko = rko + 1;
                            break;
                    }
                }
            }
        }
        /// <summary>
        /// Stores args as a pay order for the operation's company, linked to the operation id.
        /// Returns true only when the factory returns an item. Returns false without calling the
        /// factory when args is null.
        /// </summary>
        protected bool AddPayOrder(long userId, string userName, SourceObject sourceType, PrintArgs args, Operation paymentOperation, IDbTransaction tran)
        {
            bool r = false;
            if (args != null)
            {
                var item = new PayOrderItemsFactory().AddPayOrder(args, sourceType, paymentOperation.CompanyId, userId, userName, paymentOperation.Id, tran);
                if (item != null)
                {
                    r = true;
                }
            }

            return r;
        }
        /// <summary>
        /// Entry point. When updateData is false, it resolves the context and creates documents.
        /// When updateData is true, it skips the context and updates the orders already attached to
        /// the operation. forceCreationCashPointDocuments creates documents even when the source's
        /// flag is off.
        /// </summary>
        public void Execute(long userId, string userName, Operation paymentOperation, ClientInfo client, XL.Base.Common.BaseObjects.Contracts.IBaseObject paymentContext, bool forceCreationCashPointDocuments, bool updateData, IDbTransaction transaction)
        {
            try{

                #region Init variables

                // A payment operation is required in both modes.
                if (paymentOperation == null)
                {
                    throw new Exception("не указан объект платежной операции");
                }
                _paymentOperation = paymentOperation;
                // The source is resolved from the operation first, because a PayTask context can
                // replace it later.
                _source = SourcesManager.GetSourceByCode(paymentOperation.SourceCode);
                if (_source == null)
                {
                    throw new Exception("источник оплаты платежной операции не найден");
                }
                // clientId stays -1 when the context supplies none; in update mode no client is
                // loaded.
                long clientId = -1;

                if (!updateData)
                { 
                    if (paymentContext == null)
                    {
                        throw new Exception("не указан контекст платежной операции");
                    }
                    BaseDogovor dog;
                    Operation operation;
                    PayTask payment;
                    // The context type is tested in this order: BaseDogovor, Operation, PayTask,
                    // CalculationInfo. The first match wins, and any other type is rejected.
                    if ((dog = paymentContext as BaseDogovor)!=null)
                    {
                        //операция создана с договора
                        _contract = dog;
                        clientId = dog.ClientId;

                    }
                    // операция создана из расчета
                    else if ((operation = paymentContext as Operation) != null)
                    {
                        // json объект операции выписки из той же базы данных
                        _calcOperation = operation;
                        clientId = _calcOperation.DogovorClientId;
                        // The contract is loaded only for a positive DogovorIdBegin; otherwise
                        // _contract keeps its current value.
                        if (_calcOperation.DogovorIdBegin > 0)
                        {
                            _contract = new ContractItemsFactory().GetById(_calcOperation.DogovorIdBegin, transaction);
                        }
                    }
                    // операция создана из платежки
                    else if ((payment = paymentContext as PayTask) != null)
                    {
                        _payment = payment;
                        clientId = _payment.PaymentClientId;
                        // A payment order context sets no contract.
                        _source = SourcesManager.GetSourceByCode(_payment.SourceTypeId);
                        if (_source == null)
                        {
                            throw new Exception("источник оплаты платежной операции не найден");
                        }
                    }
                    // операция создана из истории расчетов
                    else if (paymentContext is CalculationInfo)
                    {
                        var calc = paymentContext as CalculationInfo;
                        // A CalculationInfo with a non-positive CalculationOperationId resolves
                        // neither an operation nor a contract.
                        if (calc.CalculationOperationId > 0)
                        {
                            _calcOperation = new OperationItemsFactory().GetById(calc.CalculationOperationId, transaction);
                            clientId = _calcOperation.DogovorClientId;
                            if (_calcOperation == null)
                            {
                                throw new Exception("ошибка получения объекта операции");
                            }
                            if (_calcOperation.DogovorIdBegin > 0)
                            {
                                _contract = new ContractItemsFactory().GetById(_calcOperation.DogovorIdBegin, transaction);
                            }
                        }
                    }
                    //операция не из расчета
                    else
                    {
                        throw new Exception("указанный контекст операции не поддерживается");
                    }
                }

                // The client is loaded only for a positive id.
                if (clientId > 0)
                {
                    _client = new ClientItemsFactory().GetById(clientId, transaction);
                }

                #endregion
                if (!updateData)
                {
                    #region Create and print documents

                    // Documents are created when the source asks for them or the caller forces it.
                    // If AddPayOrder returns false, processing stops with an error.
                    if (_source.CreateCashPointDoucments || forceCreationCashPointDocuments)
                    {
                        InitPrintArgs(userId, userName, transaction);



                        if (!AddPayOrder(userId, userName, _source, _printArgs, paymentOperation, transaction))
                        {
                            throw new Exception("ошибка добавления кассовых документов");
                        }
                    }

                    #endregion
                }
                else
                {
                    #region Update state
                    // Update mode: each existing order gets the operation's AccountingDate as
                    // CreationTime and the operation's Sum. Orders are updated one by one in the
                    // given transaction, and the first failed Update stops the loop.
                    var payOrders = _paymentOperation.GetOrders(transaction);
                    foreach (var order in payOrders)
                    {
                        order.CreationTime = _paymentOperation.AccountingDate;
                        order.Summ = _paymentOperation.Sum;

                        if(!order.Update(transaction, null))
                        {
                            throw new Exception("ошибка обновления кассового документа");
                        }
                    }
                    #endregion
                }
            }
            catch (Exception ex)
            {
                ex.ToString();
            }

        }
    
    }
}
