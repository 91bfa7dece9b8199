// Local scoring rules: nativeScore(id, answers) returns the report that the window shows and exports.
// Each scale lists its option count per question, so any other answer is refused.
function repeat(count, value) {
  var list = [];
  while (list.length < count) list.push(value);
  return list;
}

// Bands are [from, to, label, description, advice]; the first band whose "to" reaches the total wins.
function banded(scale, total, extra) {
  var band = scale.bands.find(function (b) { return total <= b[1]; });
  return Object.assign({
    title: scale.title,
    score: total + ' / ' + scale.max,
    scoreLabel: band[2],
    meaning: {
      summary: scale.summary,
      score: '得分 ' + total + '（范围 0–' + scale.max + '），' + band[0] + '–' + band[1] + ' 分属于“' + band[2] + '”。',
      cue: scale.cue
    },
    description: band[3],
    advice: band[4]
  }, extra);
}

function sum(answers, weight) {
  return answers.reduce(function (total, a, i) { return total + (weight ? weight(a, i) : a); }, 0);
}

var cue = '分数只说明填写时的情况，不是诊断；如果困扰持续或加重，请找专业人员聊聊。';

var scales = {
  energy: {
    options: repeat(8, 5),
    score: function (answers) {
      // Even-numbered positions (questions 1, 3, 5, 7) feed 独处充电, the others 向外探索.
      var inward = sum(answers.filter(function (a, i) { return i % 2 === 0; }));
      var outward = sum(answers.filter(function (a, i) { return i % 2 === 1; }));
      var label = Math.abs(inward - outward) <= 2 ? '两种方式较均衡' : inward > outward ? '独处充电更突出' : '向外探索更突出';
      return {
        title: '你的能量节奏',
        score: (inward + outward) + ' / 32',
        scoreLabel: label,
        meaning: {
          summary: '这份练习看你更常用哪种方式给自己补充能量。',
          score: '独处充电 ' + inward + ' 分，向外探索 ' + outward + ' 分，两项相差 2 分以内视为均衡。',
          cue: '两种方式没有好坏之分，大多数人都会两者兼用。'
        },
        description: '你的结果是“' + label + '”。留意哪种时刻让你真正放松，会帮助你安排日常的节奏。',
        advice: '这周试着各安排一次独处和一次新尝试，记下之后的感受。',
        breakdown: [
          { label: '独处充电', value: inward, min: 0, max: 16, description: '在安静、自主的时间里整理感受、恢复精力。' },
          { label: '向外探索', value: outward, min: 0, max: 16, description: '从新地方、新的人和新知识里获得活力。' }
        ]
      };
    }
  },
  phq9: {
    options: repeat(9, 4),
    title: 'PHQ-9 情绪自评结果',
    max: 27,
    summary: 'PHQ-9 统计过去两周里九种常见抑郁症状出现的频率，每题 0–3 分。',
    cue: cue,
    bands: [
      [0, 4, '极轻微', '最近两周的抑郁症状很少或几乎没有。', '保持规律作息和让你放松的活动。'],
      [5, 9, '轻度', '最近两周有一些抑郁症状，程度较轻。', '留意情绪变化，两周后可以再做一次比较。'],
      [10, 14, '中度', '最近两周的抑郁症状已经比较明显。', '建议与心理咨询师或医生谈一谈目前的状态。'],
      [15, 19, '中重度', '最近两周的抑郁症状较多，可能已影响日常生活。', '建议尽快到医院心理科或精神科做专业评估。'],
      [20, 27, '重度', '最近两周的抑郁症状很多且频繁。', '请尽快寻求专业帮助，并让信任的人知道你的情况。']
    ],
    score: function (answers) {
      // Any answer above 0 on question 9 raises the alert, whatever the total.
      return banded(this, sum(answers), answers[8] > 0 ? {
        alert: '你在第 9 题提到有过不如死了好或伤害自己的念头。请尽快联系信任的人或专业人员；如果此刻有危险，请立即拨打 120 或 110，或前往最近的急诊。'
      } : {});
    }
  },
  audit: {
    options: repeat(8, 5).concat([3, 3]),
    title: 'AUDIT 饮酒自评结果',
    max: 40,
    summary: 'AUDIT 从饮酒频率、数量和饮酒带来的问题三方面评估饮酒风险。',
    cue: cue,
    bands: [
      [0, 7, '低风险', '目前的饮酒方式风险较低。', '如果饮酒，继续保持适量，不喝也完全可以。'],
      [8, 15, '危险饮酒', '饮酒量或频率已经带来健康风险。', '试着减少每次的饮酒量和饮酒天数。'],
      [16, 19, '有害饮酒', '饮酒可能已经对身心造成损害。', '建议与医生讨论如何减少饮酒，并定期复查。'],
      [20, 40, '可能存在酒精依赖', '饮酒问题较严重，可能已经形成依赖。', '请尽快到医院做专业评估，不要自行突然停酒。']
    ],
    score: function (answers) {
      // Questions 9 and 10 score 0, 2 or 4 for their three options.
      return banded(this, sum(answers, function (a, i) { return i >= 8 ? a * 2 : a; }));
    }
  },
  auditc: {
    options: repeat(3, 5),
    title: 'AUDIT-C 饮酒简评结果',
    max: 12,
    summary: 'AUDIT-C 用 AUDIT 的前三题了解饮酒频率与数量；男性 4 分、女性 3 分及以上为阳性。',
    cue: cue,
    bands: [
      [0, 2, '未达阳性界值', '目前的饮酒量未达到筛查阳性的界值。', '如果饮酒，继续保持适量。'],
      [3, 3, '女性阳性界值', '3 分对女性已是阳性，对男性尚未达到 4 分的界值。', '女性可以考虑减少饮酒，并做完整的 AUDIT。'],
      [4, 12, '筛查阳性', '饮酒量已达到筛查阳性的界值，存在饮酒风险。', '建议做完整的 AUDIT，并试着减少饮酒。']
    ],
    score: function (answers) { return banded(this, sum(answers)); }
  },
  pcptsd5: {
    options: repeat(6, 2),
    title: 'PC-PTSD-5 创伤后应激筛查结果',
    max: 5,
    summary: 'PC-PTSD-5 统计经历创伤性事件后五种应激反应中回答“是”的个数。',
    cue: cue,
    bands: [
      [0, 2, '未达阳性界值', '目前的应激反应未达到筛查阳性的界值。', '如果那件事仍让你难受，找人聊聊也会有帮助。'],
      [3, 5, '筛查阳性', '过去一个月的应激反应较多，达到筛查阳性的界值。', '建议与心理咨询师或医生做进一步评估。']
    ],
    score: function (answers) {
      // Without exposure the five symptom questions do not apply and score 0.
      if (answers[0] === 0) return {
        title: this.title,
        score: '0 / 5',
        scoreLabel: '筛查不适用',
        meaning: { summary: this.summary, score: '你回答没有经历过创伤性事件，后五题不计分。', cue: cue },
        description: '这项筛查只适用于经历过创伤性事件的人，本次结果不适用于你。',
        advice: '如果有其他困扰，可以选择更合适的测评，或找专业人员聊聊。'
      };
      return banded(this, sum(answers.slice(1)));
    }
  }
};

function nativeScore(id, answers) {
  if (!Object.prototype.hasOwnProperty.call(scales, id)) throw new Error('未知测评：' + id);
  var scale = scales[id];
  if (!Array.isArray(answers) || answers.length !== scale.options.length) throw new Error('答案数量与题目数量不符');
  answers.forEach(function (a, i) {
    if (!Number.isInteger(a) || a < 0 || a >= scale.options[i]) throw new Error('第 ' + (i + 1) + ' 题的答案无效');
  });
  return scale.score(answers);
}
