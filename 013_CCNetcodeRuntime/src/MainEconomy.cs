/*
 * Completes shop purchases and refreshes prices by calling into the game's own types through
 * reflection, finding each type by name in this assembly and each member by name. Begin claims a
 * single pending slot and makes a fresh purchase id, which RentalUrl and UpgradeUrl put into
 * request URLs. Complete frees the slot, reads the reply, updates player or clan money, durations
 * and item flags, then tells the game server. WorkshopVisible runs on each workshop draw and sends
 * at most one price request at a time, and PricesResponse writes the returned upgrade prices.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Collections;
public static class MainEconomy
{
/// <summary>
/// Includes non-public and static members so that private game fields and methods can be reached.
/// </summary>
const BindingFlags Members=BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic;
/// <summary>
/// Holds the one purchase in flight. Begin refuses a second purchase, and Release clears this only
/// for the same object.
/// </summary>
static object pending;
static string operation;
static long workshopDraw;
static long workshopCheck;
static bool pricesPending;
/// <summary>
/// GetType with throwOnError set to true throws for an unknown name instead of returning null.
/// </summary>
static Type T(string name)
{return typeof(MainEconomy).Assembly.GetType(name,true);}
/// <summary>
/// Uses the first method with this name and argument count whose parameters accept every non-null
/// argument; a null argument fits any parameter. Arguments are not converted, so a boxed long does
/// not fit an int parameter. Passing a Type makes a static call.
/// </summary>
static object Call(object o,string name,object[] p)
{Type t=o as Type??o.GetType();
foreach(MethodInfo m in t.GetMethods(Members))
if(m.Name==name && m.GetParameters().Length==p.Length)
 {ParameterInfo[] pt=m.GetParameters();bool fit=true;
  for(int i=0;i<p.Length;++i)
   if(p[i]!=null && !pt[i].ParameterType.IsInstanceOfType(p[i]))
    fit=false;
  if(fit) return m.Invoke(o as Type==null?o:null,p);}
throw new MissingMethodException(t.FullName,name);}
static object Instance(string name)
{return Call(T(name),"get_Instance",new object[0]);}
static object Json(object s)
{return Call(T("lh"),"Parse",new[]{(object)s.ToString()});}
static object Field(object o,string name)
{return Call(o,"get_Item",new object[]{name});}
static long Number(object o,string name)
{return Convert.ToInt64(Call(Field(o,name),"get_Value",new object[0]));}
static bool Success(object r)
{return Convert.ToBoolean(Call(Field(r,"result"),"get_AsBool",new object[0]));}
/// <summary>
/// Unlike Call, this converts the value to the setter's parameter type, so a long price from Number
/// can be stored in an int property.
/// </summary>
static void Set(object o,string property,object value)
{Type t=o as Type??o.GetType();MethodInfo s=t.GetMethod("set_"+property,Members);
Type pt=s.GetParameters()[0].ParameterType;
if(value!=null && !pt.IsInstanceOfType(value))value=Convert.ChangeType(value,pt);
s.Invoke(o as Type==null?o:null,new[]{value});}
static object Get(object o,string property)
{return Call(o,"get_"+property,new object[0]);}
/// <summary>
/// Sends only while the GameLogicServer property of fa is non-null, passing the change type as a
/// byte and the reply's req text.
/// </summary>
static void Notify(int type,object r)
{if(Get(T("fa"),"GameLogicServer")!=null)
Call(T("fa"),"SendChange",new object[]{(byte)type,Convert.ToString(Call(Field(r,"req"),"get_Value",new object[0]))});}
static void Money(object r)
{Set(T("ie"),"Money",Convert.ToInt32(Number(r,"vcur")));}
/// <summary>
/// The remaining time is eD minus st, floored at zero. For example, eD 1000 and st 400 give 600,
/// while st 1200 gives 0. An eD of 0 yields null.
/// </summary>
static object Duration(object r)
{long expires=Number(r,"eD");
return expires==0?null:Activator.CreateInstance(T("da"),new object[]{Math.Max(0L,expires-Number(r,"st"))});}
static void SetDuration(object o,object duration)
{Set(o,"Duration",duration);}
/// <summary>
/// Returns false while another purchase is pending. For an mj that has an Upgrade, the upgrade is
/// tracked instead, so Release matches when the request's Tag is that upgrade.
/// </summary>
public static bool Begin(object o)
{if(pending!=null)return false;
if(o.GetType().Name=="mj")
{object upgrade=Get(o,"Upgrade");if(upgrade!=null)o=upgrade;}
pending=o;operation=Guid.NewGuid().ToString("N");return true;}
public static void Release(object o)
{if(pending==Get(o,"Tag"))pending=null;}
public static bool Complete(object o,object body,object box,bool updatePrice,bool clanMoney)
{Release(box);object r=Json(body);
if(!Success(r))
{if(updatePrice && Convert.ToString(Call(Field(r,"req"),"get_Value",new object[0]))=="price_changed")
{Set(Get(Get(box,"Tag"),"Shop_Cost"),"Time1VCost",Number(r,"price"));return true;}
return false;}
// One duration object is shared by the purchased object, the matching weapons and their upgrades.
object shopping=Get(box,"Tag"),expiration=Duration(r);
if(clanMoney)ClanMoney(Convert.ToInt32(Number(r,"cid")),Convert.ToInt32(Number(r,"vc")));
else Money(r);
SetDuration(shopping,expiration);
// On the upgrade path, every weapon with the same WeaponID gets the duration and the upgrade
// flags. A weapon that IsEquip reports as equipped is passed to Set again.
if(updatePrice)
{int weapon=Convert.ToInt32(Get(shopping,"WeaponID"));
foreach(object item in (IEnumerable)Get(Instance("fi"),"Weapons"))
if(Convert.ToInt32(Get(item,"WeaponID"))==weapon)
{SetDuration(item,expiration);Set(item,"IsUpgrade",true);Set(item,"IsDefault",false);
object upgrade=Get(item,"Upgrade");if(upgrade!=null)SetDuration(upgrade,expiration);
FieldInfo property=T("ie").GetField("bzs",Members);object server=property.GetValue(null);
if(server!=null && Convert.ToBoolean(Call(server,"IsEquip",new[]{item})))
Call(server,"Set",new[]{item});}}
else{Set(shopping,"IsBuyed",true);
if(!clanMoney){FieldInfo sold=T("la").GetField("cso",Members);
// An instance field is read from o; a static field is read with a null target.
var f=sold.GetValue(sold.IsStatic?null:o) as Delegate;
if(f!=null)f.DynamicInvoke(new[]{shopping});}}
Notify(1,r);return true;}
public static void ClanMoney(int id,int money)
{object instance=Instance("cf");IDictionary clans=(IDictionary)T("cf").GetField("pt",Members).GetValue(instance);
if(clans.Contains(id))Set(clans[id],"Money",money);}
public static void ClanEvent(Hashtable data)
{if(data.ContainsKey(3))ClanMoney(Convert.ToInt32(data[1]),Convert.ToInt32(data[3]));}
public static void ClanResponse(object body){object r=Json(body);if(Success(r))ClanMoney(Convert.ToInt32(Number(r,"cid")),Convert.ToInt32(Number(r,"vc")));}
public static void NicknameResponse(object body){object r=Json(body);if(Success(r))Money(r);}
public static string UpgradeUrl(string prefix,object box)
{return RentalUrl(prefix,box)+"&expected_price="+Convert.ToInt32(Get(Get(box,"Shop_Cost"),"Time1VCost"));}
public static string RentalUrl(string prefix,object box)
{return prefix+"&purchase_id="+operation;}
public static void WorkshopVisible()
{long ticks=Stopwatch.GetTimestamp();
// Stopwatch.Frequency is the number of ticks per second. A draw counts as a new appearance only on
// the first call or after a gap of more than one second.
bool heartbeat=workshopDraw==0 || ticks-workshopDraw>Stopwatch.Frequency;
workshopDraw=ticks;
// If calls arrive every frame from t=0, a request is sent at 0. Reopening at t=4 is skipped
// because under five seconds have passed since the check, and later frames are not new
// appearances, so nothing is sent until another pause. Reopening at t=5 sends a request.
if(!heartbeat || pricesPending || pending!=null ||
workshopCheck!=0 && ticks-workshopCheck<5*Stopwatch.Frequency)return;
// The flag is set before the request, so any call made during it returns early.
workshopCheck=ticks;pricesPending=true;
try{string shop=Convert.ToString(Get(T("mp"),"SHOP_ITEMS_URL"));
// Appending the ticks makes every refresh URL distinct.
object box=Activator.CreateInstance(T("x"),new object[]{shop+"&weap=1&workshop_refresh="+ticks});
Type response=T("x").GetNestedType("b");
Call(box,"add_OnComplete",new object[]{Delegate.CreateDelegate(response,typeof(MainEconomy).GetMethod("PricesResponse"))});
Call(box,"add_OnFail",new object[]{Delegate.CreateDelegate(response,typeof(MainEconomy).GetMethod("PricesFailed"))});
Call(T("Ajax"),"Request",new object[]{box});}
catch{pricesPending=false;throw;}}
public static void PricesFailed(object sender,object result)
{pricesPending=false;}
public static void PricesResponse(object sender,object result)
{pricesPending=false;
// Parses sender, not result. Each weap.upg child gives a w_id and its sc.t1v price; weapons
// without an Upgrade are skipped.
foreach(object child in (IEnumerable)Get(Field(Field(Json(sender),"weap"),"upg"),"Childs"))
{int id=Convert.ToInt32(Number(child,"w_id"));
long price=Number(Field(child,"sc"),"t1v");
foreach(object item in (IEnumerable)Get(Instance("fi"),"Weapons"))
if(Convert.ToInt32(Get(item,"WeaponID"))==id)
{object upgrade=Get(item,"Upgrade");
if(upgrade!=null)Set(Get(upgrade,"Shop_Cost"),"Time1VCost",price);}}}
}
