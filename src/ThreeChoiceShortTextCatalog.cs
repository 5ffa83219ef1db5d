/*
 * Supplies the short effect text shown for one item or equipment pickup. GetEffect is the single
 * entry point. When the active language is zh-CN, it first looks for a hand-written description
 * keyed by the definition's nameToken. Otherwise, or when no entry exists, it falls back to the
 * localized string of the definition's pickupToken. The two lookup tables are built once, when the
 * class is first used, and are only read after that. Item and equipment definitions are only read
 * here.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RoR2;

namespace ThreeChoiceChests;

// Keep player-facing gameplay text short while leaving item/equipment balance data untouched.
internal static class ThreeChoiceShortTextCatalog {
    /// <summary>
    /// Item table, keyed by ItemDef.nameToken. The static initializer runs CreateItemTexts once,
    /// before the class is first used, and wraps the result in ReadOnlyDictionary so code holding
    /// this field can only read it. The wrapper reads through to the underlying Dictionary rather
    /// than copying it, so lookups keep that dictionary's ordinal comparer. If CreateItemTexts
    /// threw, for example on a repeated key, the type initializer would fail. Every later call into
    /// this class would then throw TypeInitializationException.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ItemTexts =
        new ReadOnlyDictionary<string, string>(CreateItemTexts());
    /// <summary>
    /// Equipment table, keyed by EquipmentDef.nameToken and built the same way from
    /// CreateEquipmentTexts. Keeping it separate from the item table means a token can only match
    /// in the table for the kind of definition being described. GetEffect reads it only when no
    /// item was passed. Static field initializers run in textual order, so ItemTexts is built
    /// first. Neither table depends on the other, so that order does not change any result.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EquipmentTexts =
        new ReadOnlyDictionary<string, string>(CreateEquipmentTexts());

    /// <summary>
    /// Returns display text for one pickup, and the item argument takes precedence over the
    /// equipment argument. The order of outcomes is: zh-CN table text for the item; zh-CN table
    /// text for the equipment when there is no item; the localized pickupToken string of the item;
    /// the localized pickupToken string of the equipment; and an empty string when neither argument
    /// is present. Table values come back exactly as written, including their style and color tags.
    /// Only the localized fallbacks depend on the Language tables at call time.
    /// </summary>
    internal static string GetEffect(ItemDef item, EquipmentDef equipment) {
        // The language check is an exact, case-sensitive comparison with the current language
        // name. A name in other casing, or any other regional variant, takes the pickupToken path
        // instead. Example: with the language set to zh-CN and an ItemDef whose nameToken is
        // ITEM_HOOF_NAME, the item lookup hits and the short table text is returned. With any
        // other language name, the same ItemDef yields Language.GetString of its pickupToken. The
        // check runs on every call, so a language switch during play takes effect on the next call
        // without rebuilding anything.
        if (Language.currentLanguageName == "zh-CN") {
            // The null check on nameToken comes first because Dictionary lookups throw
            // ArgumentNullException for a null key. The bool test on item is false for a null
            // reference, so a missing item never reaches the lookup. An item whose token is not in
            // the table does not fall through to the equipment table, because that test requires
            // no item. It goes to the pickupToken fallback below instead. Example: in zh-CN, an
            // item with an unlisted token returns Language.GetString(item.pickupToken).
            if (item && item.nameToken != null && ItemTexts.TryGetValue(item.nameToken, out var itemText))
                return itemText;
            // Requiring the item to be absent keeps items first. When both arguments are set, the
            // equipment is ignored completely, even if the item had no table entry and falls back
            // to its own pickupToken. As with the item lookup, a null nameToken, or a token not in
            // the table, skips to the localized pickupToken. A missing equipment argument skips
            // both this lookup and the equipment fallback below.
            if (!item && equipment && equipment.nameToken != null && EquipmentTexts.TryGetValue(equipment.nameToken, out var equipmentText))
                return equipmentText;
        }

        // Reached for every language other than zh-CN, and for zh-CN lookups that found nothing.
        // With no item, the equipment's pickupToken is localized through Language.GetString. With
        // neither argument set, an empty string rather than null is returned, so the result can be
        // used directly as text without a null check. The bool tests on both definitions use their
        // implicit conversion, which is false for null references.
        if (!item)
            return equipment ? Language.GetString(equipment.pickupToken) : "";
        // Reached only when an item is present, either outside zh-CN or when its nameToken has no
        // table entry. The lookup and the fallback use different tokens: the table is keyed by
        // nameToken, while the fallback reads pickupToken. The short texts therefore take the
        // place of the pickup description, and the item's own name string and its data are left
        // alone. Any new table entry must use the nameToken value, not the pickupToken, or it will
        // never match.
        return Language.GetString(item.pickupToken);
    }

    // zh-CN replacements only. Other languages use item.pickupToken/equipment.pickupToken unchanged.
    private static Dictionary<string, string> CreateItemTexts() {
        // Builds the zh-CN item table. It is called once, from the ItemTexts initializer, and
        // returns a new dictionary. Keys must match ItemDef.nameToken exactly, including case,
        // because of the ordinal comparer. A key that matches no definition is never looked up and
        // has no effect. Values are returned as written, so style and color tags in an edited
        // value reach the display unchanged. Each key may appear only once: the collection
        // initializer calls Add for each pair, and a repeated key throws ArgumentException while
        // the static field is being set up.
        return new Dictionary<string, string>(StringComparer.Ordinal) {
            { "ITEM_SYRINGE_NAME", "<style=cIsDamage>攻击速度</style>提高<style=cIsDamage>15%</style><style=cStack>（每层+15%）</style>。" },
            { "ITEM_CRITGLASSES_NAME", "获得<style=cIsDamage>暴击概率</style>，暴击造成<color=#EF8434>双倍伤害</color>。" },
            { "ITEM_INCREASEDAMAGEONMULTIKILL_NAME", "<style=cIsDamage>击杀特效</style>，连续击杀会不断提高伤害；持续战斗可以维持效果。" },
            { "ITEM_CRITATLOWERELEVATION_NAME", "<style=cIsDamage>攻击特效</style>，从高处攻击敌人时，提高<style=cIsDamage>暴击概率</style>和<color=#EF8434>暴击伤害</color>。" },
            { "ITEM_MEDKIT_NAME", "受到伤害后，延迟回复生命值。" },
            { "ITEM_FLATHEALTH_NAME", "<style=cIsHealing>最大生命值</style>增加<style=cIsHealing>25点</style><style=cStack>（每层+25点）</style>。" },
            { "ITEM_PERSONALSHIELD_NAME", "获得基于最大生命值的护盾，<style=cIsUtility>脱离危险后重新充能。</style>" },
            { "ITEM_STUNCHANCEONHIT_NAME", "<style=cIsDamage>攻击特效</style>，攻击有概率使敌人<style=cIsDamage>眩晕</style>。" },
            { "ITEM_SPRINTBONUS_NAME", "<style=cIsDamage>奔跑时</style>大幅提高移动速度。" },
            { "ITEM_SECONDARYSKILLMAGAZINE_NAME", "<style=cIsDamage>次要技能</style>获得额外充能。" },
            { "ITEM_REPULSIONARMORPLATE_NAME", "受到伤害时获得<style=cIsHealing>固定伤害减免</style>。" },
            { "ITEM_NEARBYDAMAGEBONUS_NAME", "对<style=cIsDamage>近距离敌人</style>造成额外伤害。" },
            { "ITEM_ATTACKSPEEDPERNEARBYALLYORENEMY_NAME", "附近的敌人和盟友越多，<style=cIsDamage>攻击速度</style>越高。" },
            { "ITEM_TOOTH_NAME", "<style=cIsDamage>击杀特效</style>，击杀敌人会掉落<style=cIsHealing>治疗球</style>。" },
            { "ITEM_MUSHROOM_NAME", "<style=cIsDamage>站立不动</style><style=cIsDamage>1秒</style>后生成治疗区域。" },
            { "ITEM_HEALWHILESAFE_NAME", "脱离危险时，大幅提高<style=cIsHealing>生命再生速度</style>。" },
            { "ITEM_BARRIERONKILL_NAME", "<style=cIsDamage>击杀特效</style>，击杀敌人获得<style=cIsHealing>临时屏障</style>。" },
            { "ITEM_BARRIERONCOOLDOWN_NAME", "技能冷却结束时获得<style=cIsHealing>临时屏障</style>；基础冷却越长，获得的屏障越多。" },
            { "ITEM_HOOF_NAME", "提高<style=cIsDamage>移动速度</style>。" },
            { "ITEM_WARDONLEVEL_NAME", "<style=cIsDamage>升级</style>或<style=cIsDamage>开启传送器</style>时放置战旗，提高范围内友方的攻击速度和移动速度。" },
            { "ITEM_OUTOFCOMBATARMOR_NAME", "脱离危险时，大幅提高<style=cIsDamage>护甲</style>。" },
            { "ITEM_SPEEDBOOSTPICKUP_NAME", "周期性生成<style=cIsDamage>能量球体</style>，拾取后叠加提高移动速度。" },
            { "ITEM_DELAYEDDAMAGE_NAME", "周期性降低下一次受到的伤害，并将其<style=cIsHealing>分段结算</style>。" },
            { "ITEM_FIREWORK_NAME", "<style=cIsDamage>交互</style>时发射烟花，造成<color=#EF8434>基础伤害</color>。" },
            { "ITEM_ATTACKSPEEDANDMOVESPEED_NAME", "同时提高<style=cIsDamage>攻击速度</style>和<style=cIsDamage>移动速度</style>。" },
            { "ITEM_TREASURECACHE_NAME", "每关生成一个上锁宝箱，可获得<style=cIsHealing>绿色物品</style>或<color=#CE2929>红色物品</color>；开启时消耗钥匙。" },
            { "ITEM_GOLDONHURT_NAME", "受到敌人伤害时获得金币，<style=cIsUtility>数量随游戏进程增加。</style>" },
            { "ITEM_CROWBAR_NAME", "对<style=cIsDamage>高生命值敌人</style>造成大量额外伤害。" },
            { "ITEM_BLEEDONHIT_NAME", "<style=cIsDamage>攻击特效</style>，攻击有概率使敌人<style=cIsDamage>流血</style>，流血总计造成<color=#EF8434>240%基础伤害</color>。" },
            { "ITEM_IGNITEONKILL_NAME", "<style=cIsDamage>击杀特效</style>，引爆并燃烧附近敌人，造成<color=#EF8434>基础伤害</color>。" },
            { "ITEM_STICKYBOMB_NAME", "<style=cIsDamage>攻击特效</style>，攻击有概率附着粘弹，爆炸造成<color=#EF8434>180%总伤害</color>。" },
            { "ITEM_BOSSDAMAGEBONUS_NAME", "对<style=cIsDamage>首领</style>造成额外伤害。" },
            { "ITEM_FRAGILEDAMAGEBONUS_NAME", "提高伤害；生命值降得过低时<color=#CE2929>损坏</color>。" },
            { "ITEM_HEALINGPOTION_NAME", "生命值降得过低时，<style=cIsDamage>消耗此物品</style>并立即恢复大量生命值。" },
            { "ITEM_BEAR_NAME", "有概率<style=cIsHealing>完全格挡一次伤害</style>。<style=cIsUtility>不受运气影响。</style>" },
            { "ITEM_MISSILE_NAME", "<style=cIsDamage>攻击特效</style>，攻击有概率发射追踪导弹，造成<color=#EF8434>300%总伤害</color>。" },
            { "ITEM_CHAINLIGHTNING_NAME", "<style=cIsDamage>攻击特效</style>，攻击有概率释放连锁闪电，造成<color=#EF8434>80%总伤害</color>。" },
            { "ITEM_ATTACKSPEEDONCRIT_NAME", "<style=cIsDamage>攻击特效</style>，获得暴击概率。<style=cIsDamage>暴击</style>会叠加提高<style=cIsDamage>攻击速度</style>。" },
            { "ITEM_ICERING_NAME", "<style=cIsDamage>攻击特效</style>，高伤害攻击引发<style=cIsDamage>冰爆</style>，造成<color=#EF8434>总伤害</color>并大幅减速敌人。" },
            { "ITEM_THORNS_NAME", "受到伤害时反击附近敌人，造成<color=#EF8434>基础伤害</color>。" },
            { "ITEM_PRIMARYSKILLSHURIKEN_NAME", "使用<style=cIsDamage>主技能</style>会额外发射造成<color=#EF8434>基础伤害</color>的手里剑。" },
            { "ITEM_HEALONCRIT_NAME", "<style=cIsDamage>攻击特效</style>，获得暴击概率，<style=cIsHealing>暴击会回复生命值</style>。" },
            { "ITEM_MOVESPEEDONKILL_NAME", "<style=cIsDamage>击杀特效</style>，击杀敌人后短暂获得极高移动速度。" },
            { "ITEM_KNOCKBACKHITENEMIES_NAME", "<style=cIsDamage>攻击特效</style>，技能会<style=cIsDamage>击飞</style>敌人；每次击飞都会使其受到更多伤害。" },
            { "ITEM_EXPLODEONDEATH_NAME", "<style=cIsDamage>击杀特效</style>，击杀敌人会引爆附近敌人，造成<color=#EF8434>基础伤害</color>。" },
            { "ITEM_FIRERING_NAME", "<style=cIsDamage>攻击特效</style>，高伤害攻击生成<style=cIsDamage>火焰龙卷</style>，造成<color=#EF8434>总伤害</color>。" },
            { "ITEM_DEATHMARK_NAME", "<style=cIsDamage>攻击特效</style>，身上有<style=cIsDamage>4种减益</style>的敌人会受到大幅额外伤害。" },
            { "ITEM_BANDOLIER_NAME", "<style=cIsDamage>击杀特效</style>，有概率掉落能<style=cIsDamage>重置所有技能冷却</style>的弹药包。" },
            { "ITEM_SEED_NAME", "<style=cIsDamage>攻击特效</style>，造成伤害时<style=cIsHealing>回复生命值</style>。" },
            { "ITEM_TPHEALINGNOVA_NAME", "在传送器和其他占点事件中释放<style=cIsHealing>治疗新星</style>。" },
            { "ITEM_INCREASEPRIMARYDAMAGE_NAME", "<style=cIsDamage>次要技能</style>为<style=cIsDamage>主技能</style>积攒雷击，雷击造成<color=#EF8434>总伤害</color>。" },
            { "ITEM_BONUSGOLDPACKONKILL_NAME", "<style=cIsDamage>击杀特效</style>，有概率掉落金块。<style=cIsUtility>金币价值随游戏进程增加。</style>" },
            { "ITEM_SPRINTARMOR_NAME", "<style=cIsDamage>奔跑时</style>大幅提高护甲。" },
            { "ITEM_SQUIDTURRET_NAME", "<style=cIsDamage>交互</style>时召唤乌贼炮塔协助战斗。" },
            { "ITEM_INFUSION_NAME", "<style=cIsDamage>击杀特效</style>，击杀敌人会永久提高最大生命值。" },
            { "ITEM_EXTRASHRINEITEM_NAME", "提高<style=cIsDamage>机遇神龛</style>产出高稀有度物品的概率。" },
            { "ITEM_DRONESDROPDYNAMITE_NAME", "你的无人机会投下造成伤害并<style=cIsDamage>眩晕</style>敌人的炸药。" },
            { "ITEM_PHASING_NAME", "低生命值时获得<style=cIsDamage>移动速度</style>并进入<style=cIsDamage>隐形</style>。" },
            { "ITEM_SLOWONHIT_NAME", "<style=cIsDamage>攻击特效</style>，攻击命中会使敌人<style=cIsDamage>减速</style>。" },
            { "ITEM_EXTRASTATSONLEVELUP_NAME", "会随经验成长；移除时永久获得储存的<style=cIsHealing>生命、再生</style>和<color=#EF8434>伤害</color>属性。" },
            { "ITEM_WARCRYONMULTIKILL_NAME", "<style=cIsDamage>击杀特效</style>，短时间内连续击杀<style=cIsDamage>4名敌人</style>，获得大量<style=cIsDamage>移动速度和攻击速度</style>。" },
            { "ITEM_ENERGIZEDONEQUIPMENTUSE_NAME", "使用<style=cIsDamage>装备</style>后短暂获得大量攻击速度。" },
            { "ITEM_EQUIPMENTMAGAZINE_NAME", "增加<style=cIsDamage>装备充能次数</style>并缩短装备冷却。" },
            { "ITEM_SPEEDONPICKUP_NAME", "拾取物品会短暂叠加提高<style=cIsDamage>全属性</style>；木桶还会掉落额外拾取物。" },
            { "ITEM_EXECUTELOWHEALTHELITE_NAME", "<style=cIsDamage>立即处决低生命值的精英敌人</style>。" },
            { "ITEM_STRENGTHENBURN_NAME", "大幅提高<color=#EF8434>点燃伤害</color>。" },
            { "ITEM_TRIGGERENEMYDEBUFFS_NAME", "<style=cIsDamage>攻击特效</style>，获得流血能力；<style=cIsDamage>击杀特效</style>，<style=cIsDamage>击杀敌人会把它身上的减益转移给附近敌人</style>。流血总计造成<color=#EF8434>240%基础伤害</color>。" },
            { "ITEM_JUMPDAMAGESTRIKE_NAME", "移动积累充能，提高移动和跳跃能力；跳跃会释放造成<color=#EF8434>基础伤害</color>的范围电击。" },
            { "ITEM_SHIELDBOOSTER_NAME", "获得护盾；有护盾时提高护甲。护盾破裂会释放<style=cIsDamage>眩晕脉冲</style>，造成<color=#EF8434>基础伤害</color>并额外根据最大护盾值造成伤害。" },
            { "ITEM_FEATHER_NAME", "获得<style=cIsDamage>额外跳跃</style>。" },
            { "ITEM_SPRINTOUTOFCOMBAT_NAME", "脱离战斗后大幅提高<style=cIsDamage>移动速度</style>。" },
            { "ITEM_JUMPBOOST_NAME", "<style=cIsDamage>奔跑时跳跃</style>会向前冲刺。" },
            { "ITEM_REGENERATINGSCRAP_NAME", "可代替绿色物品进行一次打印，<style=cIsDamage>下一关恢复</style>。" },
            { "ITEM_FREECHEST_NAME", "每关生成一个装有<style=cIsDamage>2件物品</style>的运输包裹；叠加会提高物品稀有度。" },
            { "ITEM_LOWERPRICEDCHESTS_NAME", "每关第一次打开宝箱会<style=cIsDamage>额外获得物品</style>，叠加后可能获得更多。" },
            { "ITEM_TELEPORTONLOWHEALTH_NAME", "低生命值时获得大量<style=cIsHealing>临时屏障</style>和次元光环；光环使敌人流血并传送，流血造成<color=#EF8434>基础伤害</color>。" },
            { "ITEM_ALIENHEAD_NAME", "大幅缩短所有<style=cIsDamage>技能冷却时间</style>。" },
            { "ITEM_ARMORREDUCTIONONHIT_NAME", "<style=cIsDamage>攻击特效</style>，连续攻击同一敌人后，大幅<style=cIsDamage>降低其护甲</style>。" },
            { "ITEM_BARRIERONOVERHEAL_NAME", "满血时的额外治疗会转化为<style=cIsHealing>临时屏障</style>。" },
            { "ITEM_BEHEMOTH_NAME", "<style=cIsDamage>攻击特效</style>，所有攻击都会产生爆炸，对附近敌人造成额外<color=#EF8434>总伤害</color>。" },
            { "ITEM_BOUNCENEARBY_NAME", "<style=cIsDamage>攻击特效</style>，攻击有概率把附近大量敌人<style=cIsDamage>钩到一起</style>，并对它们造成<color=#EF8434>总伤害</color>。" },
            { "ITEM_CAPTAINDEFENSEMATRIX_NAME", "自动击落附近的敌方投射物，<style=cIsDamage>攻击速度越高，防御越频繁</style>。" },
            { "ITEM_CLOVER_NAME", "让受<style=cIsDamage>运气</style>影响的随机效果更容易得到有利结果。" },
            { "ITEM_DAGGER_NAME", "<style=cIsDamage>击杀特效</style>，击杀敌人会释放自动追踪其他目标的匕首。" },
            { "ITEM_EXTRALIFE_NAME", "<style=cIsDamage>免除一次死亡</style>并复活。触发后消耗。" },
            { "ITEM_FALLBOOTS_NAME", "提高跳跃高度；可主动砸向地面，根据下落距离制造极强的<style=cIsDamage>范围爆炸</style>。" },
            { "ITEM_GHOSTONKILL_NAME", "<style=cIsDamage>击杀特效</style>，有概率召唤被击杀敌人的强化幽灵为你作战。" },
            { "ITEM_HEADHUNTER_NAME", "<style=cIsDamage>击杀特效</style>，击杀精英后暂时获得它的<style=cIsDamage>精英能力</style>。" },
            { "ITEM_ICICLE_NAME", "<style=cIsDamage>击杀特效</style>，在身边形成会不断扩大的高伤害冰霜风暴。" },
            { "ITEM_INCREASEHEALING_NAME", "使你受到的所有<style=cIsHealing>治疗效果翻倍</style>。" },
            { "ITEM_KILLELITEFRENZY_NAME", "<style=cIsDamage>击杀特效</style>，击杀精英后短时间进入<style=cIsDamage>狂热</style>，几乎可以连续使用技能。" },
            { "ITEM_LASERTURBINE_NAME", "<style=cIsDamage>击杀特效</style>，连续击杀会充能圆盘；充满后自动飞出、<style=cIsDamage>猛烈爆炸</style>并返回。" },
            { "ITEM_NOVAONHEAL_NAME", "把治疗转化为<style=cIsDamage>灵魂能量</style>；积累到一定程度后自动发射追踪骷髅。" },
            { "ITEM_INTERSTELLARDESKPLANT_NAME", "<style=cIsDamage>击杀特效</style>，击杀敌人会种下持续治疗附近友方的盆栽。" },
            { "ITEM_SHOCKNEARBY_NAME", "周期性开启，对附近多名敌人持续释放<style=cIsDamage>连锁闪电</style>。" },
            { "ITEM_TALISMAN_NAME", "<style=cIsDamage>击杀特效</style>，击杀敌人会快速缩短装备冷却。" },
            { "ITEM_UTILITYSKILLMAGAZINE_NAME", "大幅增加<style=cIsDamage>位移技能充能次数</style>，并缩短其冷却时间。" },
            { "ITEM_CRITDAMAGE_NAME", "大幅提高<color=#EF8434>暴击伤害</color>。" },
            { "ITEM_DRONEWEAPONS_NAME", "全面强化你的无人机，并获得<style=cIsDamage>无人机上校</style>、追踪导弹和自动链式机枪。" },
            { "ITEM_IMMUNETODEBUFF_NAME", "周期性<style=cIsDamage>抵挡减益效果</style>，并在抵挡时获得临时屏障。" },
            { "ITEM_MOREMISSILE_NAME", "所有导弹一次变成<style=cIsDamage>三枚齐射</style>；继续叠加会提高导弹伤害。" },
            { "ITEM_PERMANENTDEBUFFONHIT_NAME", "<style=cIsDamage>攻击特效</style>，持续攻击同一敌人会永久削减它的护甲。" },
            { "ITEM_RANDOMEQUIPMENTTRIGGER_NAME", "每次使用装备时，额外触发一个<style=cIsDamage>随机装备效果</style>。" },
            { "ITEM_BARRAGEONBOSS_NAME", "在首领战开始时呼叫导弹轰炸；此前赚得的金币越多，<style=cIsDamage>支援导弹越多</style>。" },
            { "ITEM_BOOSTALLSTATS_NAME", "身上的不同增益越多，获得的<style=cIsDamage>全属性提升</style>越高。" },
            { "ITEM_ITEMDROPCHANCEONKILL_NAME", "<style=cIsDamage>击杀特效</style>，击杀大型怪物必定掉落物品；精英敌人也有概率掉落。" },
            { "ITEM_METEORATTACKONHIGHDAMAGE_NAME", "<style=cIsDamage>攻击特效</style>，攻击有概率召唤高伤害陨石；<style=cIsDamage>单次攻击倍率越高，陨石越容易触发、伤害也越高</style>。" },
            { "ITEM_STUNANDPIERCE_NAME", "<style=cIsDamage>攻击特效</style>，攻击有概率发射会来回穿过敌人的<style=cIsDamage>电击回旋镖</style>，造成伤害并眩晕目标。" },
            { "ITEM_DUPLICATOR_NAME", "拾取物品时会额外获得一个<style=cIsDamage>临时副本</style>，并延长所有临时物品的持续时间。" },
            { "ITEM_PHYSICSPROJECTILE_NAME", "获得一台会高速冲撞敌人的<style=cIsDamage>Solus伙伴</style>；它继承你的移动能力，速度越快伤害越高，还能通过互动清除负面效果。" },
            { "ITEM_SHAREDSUFFERING_NAME", "<style=cIsDamage>攻击特效</style>，让多名敌人共享一个<style=cIsDamage>伤害池</style>；对其中任何一个造成伤害，都会周期性传递给所有感染目标。" },
            { "ITEM_SCRAPRED_NAME", "可代替红色物品用于红色3D打印。" },
            { "ITEM_AUTOCASTEQUIPMENT_NAME", "大幅缩短装备冷却，但装备会<color=#CE2929>自动触发</color>。" },
            { "ITEM_FOCUSEDCONVERGENCE_NAME", "占点充能更快，但可站立的区域会明显缩小。" },
            { "ITEM_GOLDONHIT_NAME", "<style=cIsDamage>攻击特效</style>，攻击可以赚钱，但<color=#CE2929>挨打会掉钱</color>。" },
            { "ITEM_LUNARBADLUCK_NAME", "直接减少技能冷却，但让所有幸运判定变得更糟。" },
            { "ITEM_LUNARDAGGER_NAME", "<color=#EF8434>伤害翻倍</color>，但<color=#CE2929>最大生命值减半</color>。" },
            { "ITEM_LUNARPRIMARYREPLACEMENT_NAME", "把主技能替换成一组会自动追踪并延迟爆炸的碎片。" },
            { "ITEM_LUNARSECONDARYREPLACEMENT_NAME", "把次要技能替换成高伤害漩涡，持续切割敌人并最终爆炸、定身。" },
            { "ITEM_LUNARSPECIALREPLACEMENT_NAME", "把特殊技能替换成“先叠标记、再一次性引爆”的爆发技能。" },
            { "ITEM_LUNARTRINKET_NAME", "本身没有常规战斗效果；与<style=cIsLunar>抹除结局</style>有关。" },
            { "ITEM_LUNARUTILITYREPLACEMENT_NAME", "把位移技能替换成不可被攻击的暗影移动，并回复生命值。" },
            { "ITEM_MONSTERSONSHRINEUSE_NAME", "每次使用神龛都会额外召来敌人。" },
            { "ITEM_RANDOMDAMAGEZONE_NAME", "随机生成力量领域；站在里面的敌我双方都会提高<color=#EF8434>50%伤害</color>。" },
            { "ITEM_REPEATHEAL_NAME", "治疗量大幅提高，但所有治疗都会被拆成持续回复，而且每秒有上限。" },
            { "ITEM_SHIELDONLY_NAME", "把几乎全部生命值转化为可自动恢复的护盾，并提高最大生命值。" },
            { "ITEM_HALFATTACKSPEEDHALFCOOLDOWNS_NAME", "技能冷却大幅缩短，但攻击速度大幅降低。" },
            { "ITEM_HALFSPEEDDOUBLEHEALTH_NAME", "最大生命值翻倍，但移动速度大幅降低。" },
            { "ITEM_LUNARSUN_NAME", "不断生成环绕炸弹，但每分钟都会<color=#CE2929>吞掉一件其他物品</color>并转化成自己。" },
            { "ITEM_RANDOMLYLUNAR_NAME", "让正常掉落有概率直接变成月球物品。" },
            { "ITEM_ONLEVELUPFREEUNLOCK_NAME", "不能正常存钱；金币会变成经验，但升级会送免费购买次数。" },
            { "ITEM_TRANSFERDEBUFFONHIT_NAME", "<style=cIsDamage>攻击特效</style>，一块会严重压低战斗属性的“烫手山芋”；命中敌人可以把它传过去。" },
            { "ITEM_BEARVOID_NAME", "稳定格挡下一次伤害，之后进入冷却。<style=cIsVoid>腐化更艰难的时光</style>。" },
            { "ITEM_BLEEDONHITVOID_NAME", "<style=cIsDamage>攻击特效</style>，攻击有概率叠加延迟爆发的<style=cIsVoid>坍缩</style>。<style=cIsVoid>腐化三尖匕首</style>。" },
            { "ITEM_CHAINLIGHTNINGVOID_NAME", "<style=cIsDamage>攻击特效</style>，把尤克里里的群体连锁改成对<style=cIsDamage>单体连续电击</style>。<style=cIsVoid>腐化尤克里里</style>。" },
            { "ITEM_CLOVERVOID_NAME", "每关自动把一批物品升级到更高稀有度。<style=cIsVoid>腐化57片叶子的三叶草</style>。" },
            { "ITEM_CRITGLASSESVOID_NAME", "<style=cIsDamage>攻击特效</style>，失去普通暴击率，换成小概率<style=cIsDamage>直接处决非首领敌人</style>。<style=cIsVoid>腐化镜片匠的眼镜</style>。" },
            { "ITEM_ELEMENTALRINGVOID_NAME", "<style=cIsDamage>攻击特效</style>，高伤害攻击生成聚怪黑洞，<style=cIsDamage>5秒</style>后造成<color=#EF8434>总伤害</color>。<style=cIsVoid>腐化冰火手环</style>。" },
            { "ITEM_EQUIPMENTMAGAZINEVOID_NAME", "增加特殊技能充能并缩短其冷却。<style=cIsVoid>腐化燃料电池</style>。" },
            { "ITEM_EXPLODEONDEATHVOID_NAME", "<style=cIsDamage>攻击特效</style>，把鬼火的“击杀爆炸”改成“首次命中满血敌人就爆炸”。<style=cIsVoid>腐化鬼火</style>。" },
            { "ITEM_EXTRALIFEVOID_NAME", "获得一次复活，但复活时会把身上所有可腐化物品全部变成虚空版本。<style=cIsVoid>腐化迪奥最好的朋友</style>。" },
            { "ITEM_MISSILEVOID_NAME", "<style=cIsDamage>攻击特效</style>，有护盾时，每次命中都发射导弹。<style=cIsVoid>腐化Mk.1空对地导弹</style>。" },
            { "ITEM_MUSHROOMVOID_NAME", "把“站着回血”变成“<style=cIsHealing>奔跑时回血</style>”。<style=cIsVoid>腐化爆裂真菌</style>。" },
            { "ITEM_SLOWONHITVOID_NAME", "<style=cIsDamage>攻击特效</style>，攻击有概率直接定身敌人。<style=cIsVoid>腐化时空装置</style>。" },
            { "ITEM_TREASURECACHEVOID_NAME", "每关生成一个装有虚空物品的隐藏宝箱，开启时消耗钥匙。<style=cIsVoid>腐化生锈的钥匙</style>。" },
            { "ITEM_VOIDMEGACRABITEM_NAME", "周期性召唤虚空友军，但会把你所有黄色物品全部腐化。<style=cIsVoid>腐化所有黄色物品</style>。" },
            { "ITEM_BONUSHEALTHBOOST_NAME", "把物品、技能等来源提供的额外生命值和生命再生放大。" },
            { "ITEM_COOKEDSTEAK_NAME", "同时获得固定生命值和百分比最大生命值。" },
            { "ITEM_STEW_NAME", "提高基础生命再生；满血时，生命再生还能转化为伤害。" },
            { "ITEM_WYRMONHIT_NAME", "<style=cIsDamage>攻击特效</style>，攻击有概率召唤持续<style=cIsDamage>10秒</style>的追踪蠕虫，每秒造成高额<color=#EF8434>总伤害</color>并点燃敌人。" },
            { "ITEM_ULTIMATEMEAL_NAME", "满血时获得大量正运气。" },
            { "ITEM_KNURL_NAME", "提高最大生命值和基础生命再生。" },
            { "ITEM_BEETLEGLAND_NAME", "周期性召唤强化的甲虫守卫；叠加提高同时存在上限。" },
            { "ITEM_TITANGOLDDURINGTP_NAME", "传送器战斗中召唤奥利雷奥尼特协助作战。" },
            { "ITEM_SPRINTWISP_NAME", "奔跑时自动发射追踪鬼火；移动越快，发射越频繁。" },
            { "ITEM_PEARL_NAME", "提高<style=cIsHealing>10%最大生命值</style>。" },
            { "ITEM_SHINYPEARL_NAME", "所有属性提高<style=cIsDamage>10%</style>。" },
            { "ITEM_NOVAONLOWHEALTH_NAME", "低于<color=#CE2929>25%生命值</color>时释放超高伤害电爆；叠加会缩短再次触发的时间。" },
            { "ITEM_ARTIFACTKEY_NAME", "神器圣匣的任务钥匙。" },
            { "ITEM_FIREBALLSONHIT_NAME", "<style=cIsDamage>攻击特效</style>，<style=cIsDamage>10%概率</style>喷出<style=cIsDamage>3枚熔岩弹</style>，每枚造成<color=#EF8434>300%总伤害</color>并点燃敌人。" },
            { "ITEM_BLEEDONHITANDEXPLODE_NAME", "<style=cIsDamage>攻击特效</style>，<style=cIsDamage>+5%暴击</style>；<style=cIsDamage>暴击必定流血</style>；<style=cIsDamage>流血中的敌人死亡会爆炸</style>。" },
            { "ITEM_SIPHONONLOWHEALTH_NAME", "战斗中吸取附近敌人的生命，并持续减速目标；叠加增加同时连接数量。" },
            { "ITEM_LIGHTNINGSTRIKEONHIT_NAME", "<style=cIsDamage>攻击特效</style>，<style=cIsDamage>10%概率</style>降下闪电，造成<color=#EF8434>500%总伤害</color>。" },
            { "ITEM_ROBOBALLBUDDY_NAME", "召唤一对索拉斯探机；你的友军越多，它们伤害越高。" },
            { "ITEM_PARENTEGG_NAME", "每次受到伤害都会获得固定数值治疗。" },
            { "ITEM_MINORCONSTRUCTONKILL_NAME", "<style=cIsDamage>击杀特效</style>，击杀精英会生成强化阿尔法构造体；叠加提高同时存在上限。" },
            { "ITEM_SCRAPYELLOW_NAME", "用于黄色打印机的优先消耗材料。" },
            { "ITEM_EXTRAEQUIPMENT_NAME", "额外携带一件主动装备，并可以随时切换。" },
            { "ITEM_SHOCKDAMAGEAURA_NAME", "周期性强化附近友军：<style=cIsDamage>+30%攻速</style>、<style=cIsDamage>+30%移速</style>，并使电属性攻击必定暴击。" },
            { "ITEM_POWERPYRAMID_NAME", "<style=cIsDamage>+15%移动速度</style>，同时是一件特殊任务钥匙。" },
            { "ITEM_POWERCUBE_NAME", "提高护甲，同时是一件特殊任务物品。" },
            { "ITEM_MASTERBATTERY_NAME", "特殊任务物品：需要先解密。" },
            { "ITEM_MASTERCORE_NAME", "特殊任务物品：完成解密后的数据核心。" },
        };
    }

    /// <summary>
    /// Builds the zh-CN equipment table that GetEffect reads only when it receives no item. Keys
    /// are EquipmentDef.nameToken values, compared with the same ordinal, case-sensitive rule as
    /// the item keys. Because item and equipment tokens live in separate tables, a key placed in
    /// the wrong table would never be found.
    /// </summary>
    private static Dictionary<string, string> CreateEquipmentTexts() {
        // Each call creates a new dictionary; in practice it runs once, from the EquipmentTexts
        // initializer. As with the item table, a duplicate key makes Add throw ArgumentException.
        // That error surfaces as a TypeInitializationException the first time the class is used,
        // which would also block item lookups. The markup in each value is passed to the caller
        // unchanged, and equipment not listed here falls back to its localized pickupToken.
        return new Dictionary<string, string>(StringComparer.Ordinal) {
            { "EQUIPMENT_BFG_NAME", "发射蓄能能量弹，沿途持续电击敌人，命中后造成极高<color=#EF8434>范围爆炸伤害</color>。" },
            { "EQUIPMENT_BLACKHOLE_NAME", "生成持续黑洞，把大范围敌人聚到一起。" },
            { "EQUIPMENT_CLEANSE_NAME", "立即清除自身的减益、持续伤害和附近危险投射物。" },
            { "EQUIPMENT_COMMANDMISSILE_NAME", "发射<style=cIsDamage>12枚追踪导弹</style>，每枚造成<color=#EF8434>300%基础伤害</color>。" },
            { "EQUIPMENT_CRITONUSE_NAME", "<style=cIsDamage>8秒</style>内获得<style=cIsDamage>100%暴击概率</style>。" },
            { "EQUIPMENT_DRONEBACKUP_NAME", "呼叫<style=cIsDamage>4架</style>临时突击无人机协助战斗。" },
            { "EQUIPMENT_FIREBALLDASH_NAME", "化身高速火球穿过敌人，并在结束时爆炸。" },
            { "EQUIPMENT_FRUIT_NAME", "立即回复<style=cIsHealing>50%最大生命值</style>。" },
            { "EQUIPMENT_GAINARMOR_NAME", "<style=cIsDamage>5秒</style>内获得极高护甲。" },
            { "EQUIPMENT_GATEWAY_NAME", "创建一条超长距离、可反复通行的量子隧道。" },
            { "EQUIPMENT_GOLDGAT_NAME", "把金币直接变成持续火力；按住就烧钱开枪。" },
            { "EQUIPMENT_JETPACK_NAME", "短时间获得飞行能力和额外移动速度。" },
            { "EQUIPMENT_LIFESTEALONHIT_NAME", "<style=cIsDamage>8秒</style>内获得<color=#EF8434>20%伤害</color>吸血。" },
            { "EQUIPMENT_LIGHTNING_NAME", "对指定目标降下高伤害闪电，并眩晕附近敌人。" },
            { "EQUIPMENT_PASSIVEHEALING_NAME", "被动持续回血；主动把木灵送给友军进行治疗。" },
            { "EQUIPMENT_RECYCLER_NAME", "把不想要的物品或装备重随机一次，稀有度不变。" },
            { "EQUIPMENT_SAWMERANG_NAME", "投出三片会返回的锯刃，可多次穿过敌人并持续切割。" },
            { "EQUIPMENT_SCANNER_NAME", "<style=cIsDamage>10秒</style>内显示超大范围内的所有可交互物。" },
            { "EQUIPMENT_TEAMWARCRY_NAME", "让全队短时间获得大量移动速度和攻击速度。" },
            { "EQUIPMENT_DEATHPROJECTILE_NAME", "放出诅咒玩偶，连续触发你的击杀特效。" },
            { "EQUIPMENT_BOSSHUNTER_NAME", "处决可掉落专属奖励的敌人，并直接拿到它的黄色物品；一次性。" },
            { "EQUIPMENT_BOSSHUNTERCONSUMED_NAME", "帅是挺帅。功能上基本只剩“Ahoy!”。" },
            { "EQUIPMENT_GUMMYCLONE_NAME", "召唤一个持续<style=cIsDamage>30秒</style>、<color=#EF8434>伤害</color>和<style=cIsHealing>生命值</style>都是你的<style=cIsDamage>3倍</style>的软糖分身。" },
            { "EQUIPMENT_MOLOTOV_NAME", "投出六瓶燃烧瓶，大范围点燃敌人并留下持续燃烧区域。" },
            { "EQUIPMENT_MULTISHOPCARD_NAME", "所有金币消费返现<style=cIsDamage>10%</style>；多选商店买一个以后其他格仍然开放。" },
            { "EQUIPMENT_VENDINGMACHINE_NAME", "空投一台会砸人的自动售货机；落地造成巨额伤害，还能付费买治疗汽水。" },
            { "EQUIPMENT_HEALANDREVIVE_NAME", "可复活死亡队友；自己死亡时也能自动复活一次。使用后变成已消耗版本。" },
            { "EQUIPMENT_HEALANDREVIVECONSUMED_NAME", "种下一株不断掉落小型治疗球的幼芽。" },
            { "EQUIPMENT_PARRY_NAME", "短暂招架任意伤害；成功后大幅返还装备冷却，并让下一次技能攻击的攻击特效必定触发。" },
            { "EQUIPMENT_QUESTVOLATILEBATTERY_NAME", "特殊任务装备。低于半血会在<style=cIsDamage>3秒</style>后发生致命大爆炸。" },
            { "EQUIPMENT_CRIPPLEWARD_NAME", "放置永久减速、减甲领域；敌我都受影响。" },
            { "EQUIPMENT_METEOR_NAME", "召唤长时间陨石雨；伤害极高，但敌我不分。" },
            { "EQUIPMENT_BURNNEARBY_NAME", "把周围所有人一起点着；自己和队友也会烧，但敌人烧得狠得多。" },
            { "EQUIPMENT_TONIC_NAME", "<style=cIsDamage>20秒</style>超级强化，但药效结束后有概率永久叠加全属性惩罚。" },
            { "EQUIPMENT_AFFIXRED_NAME", "<style=cIsDamage>攻击特效</style>，攻击必定附带燃烧，并在身后留下伤害敌人的火焰轨迹。" },
            { "EQUIPMENT_AFFIXBLUE_NAME", "<style=cIsDamage>攻击特效</style>，半血转护盾；所有攻击都会附带延迟爆炸的电荷。" },
            { "EQUIPMENT_AFFIXWHITE_NAME", "<style=cIsDamage>攻击特效</style>，攻击大幅减速敌人；死亡时留下冻结爆炸。" },
            { "EQUIPMENT_AFFIXEARTH_NAME", "持续治疗附近友军；死亡时留下治疗核心。" },
            { "EQUIPMENT_AFFIXAURELIONITE_NAME", "<style=cIsDamage>攻击特效</style>，攻击敌人会打出金币；还能主动召唤地面金色尖刺。" },
            { "EQUIPMENT_AFFIXLUNAR_NAME", "<style=cIsDamage>攻击特效</style>，获得完美精英能力：攻击残废敌人、周期性发射炸弹，并将生命体系改成护盾。" },
            { "EQUIPMENT_AFFIXPOISON_NAME", "<style=cIsDamage>攻击特效</style>，攻击禁止敌人治疗，并周期性释放危险尖刺球。" },
            { "EQUIPMENT_AFFIXHAUNTED_NAME", "<style=cIsDamage>攻击特效</style>，攻击大幅减速敌人，并让附近友军隐形。" },
            { "EQUIPMENT_AFFIXBEAD_NAME", "给附近友军巨额护甲；友军不断挨打会蓄出一枚施加月球废墟的追踪尖刺球。" },
            { "EQUIPMENT_AFFIXCOLLECTIVE_NAME", "生成防御罩，挡住外部攻击并为罩内友军提供<style=cIsDamage>25%技能冷却缩减</style>。" },
        };
    }
}
